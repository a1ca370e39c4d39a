using System;
using System.Collections.Generic;
using System.Globalization;

namespace RF4MultiplayerMod
{
    internal static partial class ModMain
    {
        // The F8 test bot is kept apart from _avatars, which OnPreUpdate rebuilds from the server
        // snapshot and would despawn it from.
        private static RemotePlayerAvatar? _testBotAvatar;

        // ==================================================================
        // Main Per-Frame Logic (runs after MainCam.LateUpdate)
        // ==================================================================
        private static void OnUnityFrame()
        {
            float dt = UnityBridge.GetDeltaTime();
            float now = UnityBridge.GetRealtime();

            // F8 off, F9 off and a scene change (which clears _testBotActive) all remove the bot.
            if ((!_enabled || !_testBotActive) && _testBotAvatar != null)
            {
                _testBotAvatar.Destroy();
                _testBotAvatar = null;
            }

            // Same gates as OnPreUpdate: enabled, a water scene that has settled, a live camera.
            if (!_enabled) return;
            if (IsMenuOrLoadingScene(_currentScene) || now < _sceneReadyTime) return;
            IntPtr camTr = _lastCamTr;
            if (!UnityBridge.IsAlive(camTr)) return;

            Vector3 camPos = UnityBridge.GetPosition(camTr);
            Quaternion camRot = UnityBridge.GetRotation(camTr);

            // 1. Local player rig
            EnsureLocalPlayer(camTr, now);

            // 2. Local state, built fresh each frame because the send thread keeps the reference
            var pkt = BuildLocalPacket(camTr, camPos, camRot, dt, now);
            _client?.UpdateLocalState(pkt);

            // 3. Remote avatars, only after OnPreUpdate has fed and moved them this frame
            if (_preUpdateRanThisFrame)
            {
                foreach (var kv in _avatars) kv.Value.UpdateFrame(dt, camPos, now);
            }
            UpdateTestBot(dt, camPos, now);

            if (now - _lastStatusLogTime >= 30f)
            {
                _lastStatusLogTime = now;
                ModLog.Info($"[Status] scene='{_currentScene}', connected={_client?.IsConnected ?? false}, avatars={_avatars.Count}, rig={UnityBridge.IsAlive(_localAnimator)}, feet=({_lastFeetPos.x:F1}, {_lastFeetPos.y:F1}, {_lastFeetPos.z:F1})");
            }
            // Wallet, competition and boat-rent state are refreshed once a minute in water scenes.
            if (now - _lastExtraStatusRefreshTime >= 60f)
            {
                _lastExtraStatusRefreshTime = now;
                _extraApi?.RefreshStatusAsync();
            }
        }

        /// <summary>
        /// Looks for the local rig while it is missing, at most every 2 s (each failed search logs
        /// the nearby animators). The fisher transform is the animator's own; sockets and hands are
        /// looked up under it with the same fallbacks the remote avatars use.
        /// </summary>
        private static void EnsureLocalPlayer(IntPtr camTr, float now)
        {
            if (UnityBridge.IsAlive(_localAnimator)) return;
            if (now - _lastLocalAnimSearchTime < 2f) return;
            _lastLocalAnimSearchTime = now;

            IntPtr anim = UnityBridge.FindLocalPlayerAnimator(camTr, OwnAvatarAnimators());
            if (!UnityBridge.IsAlive(anim)) return;
            IntPtr fisherTr = UnityBridge.GetTransformFromComponent(anim);
            if (!UnityBridge.IsAlive(fisherTr)) return;

            _localAnimator = anim;
            _localFisherTr = fisherTr;
            _localRodSocket = FindFirstChild(fisherTr, "DTF_R_GUN_out", "DTF_R_GUN", "ex_RightHand");
            _localRodSocketL = FindFirstChild(fisherTr, "DTF_L_GUN_out", "DTF_L_GUN", "ex_LeftHand");
            _localLeftHandTr = UnityBridge.FindChildRecursive(fisherTr, "ex_LeftHand", 16);
            _localRightHandTr = UnityBridge.FindChildRecursive(fisherTr, "ex_RightHand", 16);
            _localUpperBones = RigAndRodSync.ResolveUpperBones(fisherTr);
            int liveBones = 0;
            foreach (var b in _localUpperBones) if (UnityBridge.IsAlive(b)) liveBones++;
            ModLog.Info($"Found local player rig '{UnityBridge.GetObjectName(fisherTr)}' (rodSocket={UnityBridge.IsAlive(_localRodSocket)}, rodSocketL={UnityBridge.IsAlive(_localRodSocketL)}, upperBones={liveBones}/{_localUpperBones.Length})");
        }

        /// <summary>
        /// Animators of the remote avatars and the bot. They carry the same rig as the local player
        /// and hold fish of their own, so the local searches skip them.
        /// </summary>
        private static HashSet<IntPtr> OwnAvatarAnimators()
        {
            var ignore = new HashSet<IntPtr>();
            foreach (var kv in _avatars)
            {
                if (UnityBridge.IsAlive(kv.Value.AnimatorPtr)) ignore.Add(kv.Value.AnimatorPtr);
            }
            if (_testBotAvatar != null && UnityBridge.IsAlive(_testBotAvatar.AnimatorPtr)) ignore.Add(_testBotAvatar.AnimatorPtr);
            return ignore;
        }

        private static IntPtr FindFirstChild(IntPtr rootTr, params string[] names)
        {
            foreach (var name in names)
            {
                IntPtr tr = UnityBridge.FindChildRecursive(rootTr, name, 16);
                if (UnityBridge.IsAlive(tr)) return tr;
            }
            return IntPtr.Zero;
        }

        private static SyncPacket BuildLocalPacket(IntPtr camTr, Vector3 camPos, Quaternion camRot, float dt, float now)
        {
            var pkt = new SyncPacket { Scene = _currentScene };
            bool hasRig = UnityBridge.IsAlive(_localFisherTr);

            // Position and heading come from the rig; without one the feet are the camera less the
            // eye height.
            Vector3 feet = hasRig
                ? UnityBridge.GetPosition(_localFisherTr)
                : new Vector3(camPos.x, camPos.y - _config.EyeHeightOffset, camPos.z);
            float yaw = Quaternion.YawFromQuaternion(hasRig ? UnityBridge.GetRotation(_localFisherTr) : camRot);
            _lastFeetPos = feet;
            _lastYaw = yaw;
            pkt.X = feet.x;
            pkt.Y = feet.y;
            pkt.Z = feet.z;
            pkt.Yaw = yaw;
            pkt.Pitch = Quaternion.PitchFromQuaternion(camRot);

            // Horizontal speed since the last frame. A step over 5 m is a teleport, not movement.
            float speed = 0f;
            if (_hasPrevPos && dt > 0.0001f)
            {
                float dx = feet.x - _prevLocalPos.x;
                float dz = feet.z - _prevLocalPos.z;
                float step = MathF.Sqrt(dx * dx + dz * dz);
                if (step < 5f) speed = step / dt;
            }
            _prevLocalPos = feet;
            _hasPrevPos = true;
            pkt.Speed = speed;

            // Rod in hand, then rods put down; the nearest placed rod is the main rod while the
            // hands are empty.
            bool rodInHand = false, rodInLeftHand = false, hasReel = false;
            IntPtr activeSocket = IntPtr.Zero;
            Vector3 rodTip = Vector3.Zero;
            string rodPts = "", rodKey = "", reelKey = "";
            int rodStyle = 0, rodColor = 0;
            if (hasRig)
            {
                rodInHand = RigAndRodSync.SampleLocalRod(_localRodSocket, _localRodSocketL, _localFisherTr,
                    out rodInLeftHand, out activeSocket, out rodTip, out _, out rodPts, out rodStyle, out rodColor,
                    out hasReel, out rodKey, out reelKey);
                RigAndRodSync.SamplePlacedRods(_localRodSocket, _localRodSocketL, feet, now, _tempStandRods);
            }
            else
            {
                _tempStandRods.Clear();
            }
            int mainStandIdx = -1;
            Vector3 rodButt = rodInHand ? UnityBridge.GetPosition(activeSocket) : Vector3.Zero;
            if (!rodInHand && _tempStandRods.Count > 0)
            {
                mainStandIdx = 0;
                var s = _tempStandRods[0];
                rodButt = s.AnchorWorld;
                rodTip = s.TipWorld;
                rodPts = s.RodPtsB64;
                rodStyle = s.Style;
                rodColor = s.Color;
                hasReel = s.HasReel;
                rodKey = s.RodKey;
                reelKey = s.ReelKey;
            }
            bool mainRod = rodInHand || mainStandIdx >= 0;

            AnimBit.ReadFromAnimator(_localAnimator, pkt, mainRod);
            if (mainRod)
            {
                pkt.RodPtsB64 = rodPts;
                pkt.RodStyle = rodStyle;
                pkt.RodColor = rodColor;
                pkt.HasReel = hasReel;
            }
            if (rodInHand && rodInLeftHand) pkt.AnimBools |= AnimBit.RodInLeftHand;
            if (mainStandIdx >= 0) pkt.AnimBools |= AnimBit.PlacedRod;
            pkt.BonesB64 = RigAndRodSync.PackUpperBones(_localUpperBones);

            // Line, hook and bobber of the main rod
            bool hasLine = false;
            Vector3 hookPos = Vector3.Zero, lineEnd = Vector3.Zero;
            if (mainRod)
            {
                hasLine = RigAndRodSync.SampleLocalLine(rodButt, rodTip, hasReel, activeSocket, now,
                    out string linePts, out lineEnd, out hookPos, out string lineHex);
                if (hasLine) pkt.LinePtsB64 = linePts;
                // The last colour read is kept while no line is out.
                if (!string.IsNullOrEmpty(lineHex)) _cachedLineColorHex = lineHex;

                if (now - _lastBaitCheckTime >= 0.75f)
                {
                    _lastBaitCheckTime = now;
                    Vector3 leftHand = UnityBridge.IsAlive(_localLeftHandTr) ? UnityBridge.GetPosition(_localLeftHandTr) : Vector3.Zero;
                    UnityBridge.DetectLocalBait(hasLine ? hookPos : rodTip, rodTip, leftHand, rodStyle, rodKey, out _cachedBaitKey, out _cachedBaitStyle);
                    if (!RigAndRodSync.IsFloatRodStyle(rodStyle, hasReel)) _cachedBobberKey = "";
                    else if (hasLine)
                    {
                        string bobber = UnityBridge.DetectLocalBobber(lineEnd);
                        if (!string.IsNullOrEmpty(bobber)) _cachedBobberKey = bobber;
                    }
                }
            }

            // Hooked fish, followed every frame and searched for a few times a second
            UpdateLocalHookedFish(hasLine, hookPos, feet, now);
            bool hasHookedFish = UnityBridge.IsAlive(_activeLocalFishTr);
            // A fish on the main line pulls the line end to its mouth.
            bool fishOnMainLine = hasHookedFish && hasLine && Vector3.Distance(_cachedFishWorldPos, hookPos) < 1.5f;
            if (fishOnMainLine)
            {
                // The fish's scale travels in ItemPower, as it does for a fish held in the hands.
                pkt.FishName = _cachedFishKey;
                pkt.ItemPower = _cachedFishScale;
            }

            // Stand rods: bite motion and the parked entries (every placed rod but the main one)
            int biteBits = 0;
            int fishStandIdx = hasHookedFish && !fishOnMainLine ? FindStandRodWithFish() : -1;
            var parked = new List<string>(3);
            for (int i = 0; i < _tempStandRods.Count; i++)
            {
                var s = _tempStandRods[i];
                // A jerk over 1.2 cm or a pull over 2.5 cm on a still butt is a bite; 3.5 cm and
                // 7 cm make it strong.
                bool bite = s.ButtStationary && (s.TipJerk > 0.012f || s.SustainedPull > 0.025f);
                bool strong = s.ButtStationary && (s.TipJerk > 0.035f || s.SustainedPull > 0.07f);
                if (i == mainStandIdx)
                {
                    if (bite) biteBits |= 1;
                }
                else if (parked.Count < 3)
                {
                    if (bite) biteBits |= 16 << parked.Count;
                    Vector3 end = i == fishStandIdx ? _cachedFishWorldPos : s.WaterLineEnd;
                    string endStr = i == fishStandIdx || s.HasRealLineEnd ? FormatVec(end) : "";
                    parked.Add(string.Join(";", s.RodKey, s.ReelKey, FormatVec(s.AnchorWorld), FormatVec(s.TipWorld - s.AnchorWorld),
                        s.Style.ToString(CultureInfo.InvariantCulture), s.HasReel ? "1" : "0", endStr,
                        s.BendMeters.ToString("F2", CultureInfo.InvariantCulture)));
                }
                else continue;
                if (bite && strong) biteBits |= 8;
            }

            // Flashlight, checked once a second
            if (now - _lastFlashlightCheckTime >= 1f)
            {
                _lastFlashlightCheckTime = now;
                _cachedFlashlightOn = UnityBridge.IsLocalFlashlightOn(camPos);
            }
            if (_cachedFlashlightOn) pkt.AnimBools |= AnimBit.Flashlight;

            // Vehicles: ATV first, then boat
            UpdateLocalVehicles(camTr, pkt, feet, yaw, now, out bool inBoat, out bool inAtv);
            if (inBoat && UnityBridge.IsAlive(_activeLocalBoatTr))
            {
                string boatRods = RigAndRodSync.SampleBoatHolderRods(UnityBridge.GetPosition(_activeLocalBoatTr), Quaternion.YawFromQuaternion(UnityBridge.GetRotation(_activeLocalBoatTr)),
                    _localRodSocket, _localRodSocketL, now, out int holderBits);
                if (!string.IsNullOrEmpty(boatRods)) pkt.BoatRods = boatRods;
                biteBits |= holderBits;
            }

            // A bite is held for 1.2 s so short jerks still reach the other players.
            if (biteBits != 0)
            {
                _lastLocalBiteBits = now - _lastLocalBiteAt < 1.2f ? _lastLocalBiteBits | biteBits : biteBits;
                _lastLocalBiteAt = now;
            }
            pkt.BiteAlarm = now - _lastLocalBiteAt < 1.2f ? _lastLocalBiteBits : 0;

            if (mainRod || parked.Count > 0)
            {
                pkt.BaitName = string.Join("|", mainRod ? _cachedBaitKey : "", rodKey, reelKey, mainRod ? _cachedBobberKey : "",
                    _cachedLineColorHex, mainStandIdx >= 0 ? FormatVec(rodButt) : "", string.Join("~", parked));
            }

            // Keepnet fish in the hands (F6) replaces the rod for the other players.
            if (_holdingKeepnetFish && _keepnetFish.Count > 0)
            {
                var (fishKey, fishScale) = _keepnetFish[Math.Min(_heldFishIdx, _keepnetFish.Count - 1)];
                UpdateLocalHeldFish(camPos, camRot, speed, now, fishKey, fishScale);
                pkt.FishName = fishKey;
                pkt.ItemPower = fishScale;
                pkt.AnimBools |= AnimBit.HoldingFish;
                pkt.RodVisible = false;
            }

            // A passenger reports the seat pose UpdateBoatPassenger put into _prePassengerPkt this
            // frame, so nobody takes them for a driver.
            if (_preUpdateRanThisFrame && FeatureWorldAndQoL.IsRidingAsPassenger && !string.IsNullOrEmpty(_prePassengerPkt.BoatDriverId))
            {
                pkt.BoatDriverId = _prePassengerPkt.BoatDriverId;
                pkt.AnimBools &= ~AnimBit.Boat;
                pkt.BoatPose = _prePassengerPkt.BoatPose;
                pkt.InAtv = _prePassengerPkt.InAtv;
                pkt.PassengerSeated = _prePassengerPkt.PassengerSeated;
                pkt.SitOrStand = _prePassengerPkt.SitOrStand;
                pkt.Speed = _prePassengerPkt.Speed;
                pkt.MoveSpeed = _prePassengerPkt.MoveSpeed;
                pkt.State = _prePassengerPkt.State;
                pkt.InputFwd = _prePassengerPkt.InputFwd;
                pkt.InputRight = _prePassengerPkt.InputRight;
                pkt.X = _prePassengerPkt.X;
                pkt.Y = _prePassengerPkt.Y;
                pkt.Z = _prePassengerPkt.Z;
                pkt.ThrowSpeedMult = _prePassengerPkt.ThrowSpeedMult;
            }
            else
            {
                // State 2 is the sprint the remote avatars look for, 1 is walking.
                pkt.State = speed > 2.65f ? 2 : speed > 0.12f ? 1 : 0;
            }

            pkt.Speaking = FeatureVoiceChat.IsTalking;

            // World features that read or fill the local state each frame
            bool riding = FeatureWorldAndQoL.IsRidingAsPassenger;
            FeatureWorldAndQoL.UpdateDriverAndInviteSync(_localDrivingVehicle, _client?.PlayerId ?? "", feet, _lastRemoteList, pkt, now);
            FeatureWorldAndQoL.UpdatePhotoMode(camTr, dt);
            FeatureWorldAndQoL.EnsureOpenShoresApplied();
            FeatureWorldAndQoL.RecordBaseSpawnIfNeeded(_currentScene, feet, inBoat || inAtv, riding);
            FeatureWorldAndQoL.UpdateSmartBoatRent(_config, _localFisherTr, feet, inBoat, hasHookedFish, now);
            FeatureWorldAndQoL.UpdateMapMarkBeacons(_extraApi?.CurrentSceneMarks!, feet, camPos, now);
            RemotePlayerAvatar.UpdateParkedAtvVisibility(inAtv, feet, UnityBridge.IsAlive(_sceneAtvTr) ? UnityBridge.GetGameObjectFromComponent(_sceneAtvTr) : IntPtr.Zero);
            RemotePlayerAvatar.UpdateDockBoatVisibility(riding && !FeatureWorldAndQoL.IsRidingAtv, feet);
            FeatureBaitBoatAndSonar.UpdateFrame(_config, _extraApi, _localFisherTr, _localAnimator, feet, yaw, pkt, _lastRemoteList, dt, now);

            // Pushing out of other boats last, so the packet carries the corrected position.
            if (inBoat && _localDrivingVehicle) ResolveBoatToBoatCollisions(camTr, pkt);

            _lastLocalAnimBits = pkt.AnimBools;
            return pkt;
        }

        /// <summary>
        /// Tracks the fish on the local lines. A fish found is followed every frame through its
        /// mouth; while none is known, every 0.3 s a fish is looked for near the main line's hook
        /// and, failing that, a moving scene fish is matched to the stand rod it scores best
        /// against (ScoreFishAgainstStandRod, under 4). A fish gone
        /// for 0.6 s is dropped, and counts as landed (RecordKeepnetCatch) when it was last within
        /// 3.5 m of the feet.
        /// </summary>
        private static void UpdateLocalHookedFish(bool hasLine, Vector3 hookPos, Vector3 feet, float now)
        {
            if (UnityBridge.IsAlive(_activeLocalFishTr))
            {
                if (UnityBridge.SampleLiveFishPosition(_activeLocalFishTr, _activeLocalFishMouthTr, out Vector3 fishPos))
                {
                    _cachedFishWorldPos = fishPos;
                    _lastGoodHookPos = fishPos;
                    _fishLostAt = -100f;
                    return;
                }
                if (_fishLostAt < 0f) _fishLostAt = now;
                if (now - _fishLostAt < 0.6f) return;

                float dx = _lastGoodHookPos.x - feet.x;
                float dz = _lastGoodHookPos.z - feet.z;
                if (_realFishSeenThisCast && dx * dx + dz * dz < 3.5f * 3.5f)
                {
                    ModLog.Info($"Local catch landed: '{_cachedFishKey}' (scale={_cachedFishScale:F2})");
                    RecordKeepnetCatch(_cachedFishKey, _cachedFishScale);
                }
                _activeLocalFishTr = IntPtr.Zero;
                _activeLocalFishMouthTr = IntPtr.Zero;
                _cachedFishKey = "";
                _cachedFishScale = 0f;
                _realFishSeenThisCast = false;
                _fishLostAt = -100f;
            }

            if (now - _lastFishCheckTime < 0.3f) return;
            _lastFishCheckTime = now;

            var ignore = OwnAvatarAnimators();

            bool found = false;
            string key = "";
            float size = 0f;
            Vector3 pos = Vector3.Zero;
            IntPtr tr = IntPtr.Zero, mouth = IntPtr.Zero;
            if (hasLine)
            {
                found = UnityBridge.TryFindHookedFish(hookPos, ignore, out key, out size, out pos, out tr, out mouth, maxHookDist: 2f);
            }
            if (!found && _tempStandRods.Count > 0)
            {
                // Scene fish that moved since the last check, scored against every stand rod.
                UnityBridge.GetActiveFishWorldPositions(_tempSceneFish);
                float bestScore = 4f;
                Vector3 bestPos = Vector3.Zero;
                bool any = false;
                foreach (var (fishTr, fishPos) in _tempSceneFish)
                {
                    bool moving = _prevFishMotion.TryGetValue(fishTr, out var prev)
                                  && now - prev.Time > 0.01f
                                  && Vector3.Distance(prev.Pos, fishPos) / (now - prev.Time) > 0.08f;
                    _prevFishMotion[fishTr] = (fishPos, now);
                    if (!moving) continue;
                    foreach (var s in _tempStandRods)
                    {
                        float score = ScoreFishAgainstStandRod(in s, fishPos);
                        if (score < bestScore)
                        {
                            bestScore = score;
                            bestPos = fishPos;
                            any = true;
                        }
                    }
                }
                // Fish that left the scene are dropped from the motion table.
                if (_prevFishMotion.Count > _tempSceneFish.Count)
                {
                    var stale = new List<IntPtr>();
                    foreach (var kv in _prevFishMotion) if (!UnityBridge.IsAlive(kv.Key)) stale.Add(kv.Key);
                    foreach (var k in stale) _prevFishMotion.Remove(k);
                }
                if (any)
                    found = UnityBridge.TryFindHookedFish(bestPos, ignore, out key, out size, out pos, out tr, out mouth, maxHookDist: 0.5f);
            }
            if (!found || !UnityBridge.IsAlive(tr)) return;

            _activeLocalFishTr = tr;
            _activeLocalFishMouthTr = mouth;
            _cachedFishKey = key;
            _cachedFishScale = size;
            _cachedFishWorldPos = pos;
            _lastGoodHookPos = pos;
            _realFishSeenThisCast = true;
            _fishLostAt = -100f;
        }

        /// <summary>Index in _tempStandRods of the rod the hooked fish scores best against, or -1.</summary>
        private static int FindStandRodWithFish()
        {
            int best = -1;
            float bestScore = float.MaxValue;
            for (int i = 0; i < _tempStandRods.Count; i++)
            {
                var s = _tempStandRods[i];
                float score = ScoreFishAgainstStandRod(in s, _cachedFishWorldPos);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// Works out whether the local player drives an ATV (parented under one for 3 frames in a
        /// row) or a boat (the animator's boat state, kept for 0.6 s through a flicker), finds the
        /// boat transform at most every 3 s, and puts the vehicle's position, heading, key and
        /// length into the packet. The heading travels in ThrowSpeedMult; while the boat transform
        /// is missing the last heading is kept, and before any the body heading stands in.
        /// </summary>
        private static void UpdateLocalVehicles(IntPtr camTr, SyncPacket pkt, Vector3 feet, float bodyYaw, float now, out bool inBoat, out bool inAtv)
        {
            bool hasRig = UnityBridge.IsAlive(_localFisherTr);

            IntPtr atvTr = IntPtr.Zero;
            bool atvNow = false;
            if (hasRig)
            {
                IntPtr controllerTr = UnityBridge.FindLocalPlayerControllerRoot(_localFisherTr, camTr, out _);
                atvNow = UnityBridge.IsFisherInsideAtv(_localFisherTr, controllerTr, out atvTr);
            }
            _atvConfirmFrames = atvNow ? Math.Min(_atvConfirmFrames + 1, 3) : 0;
            inAtv = _atvConfirmFrames >= 3;
            _sceneAtvTr = inAtv ? atvTr : IntPtr.Zero;
            if (inAtv)
            {
                _localAtvHeadingYaw = Quaternion.YawFromQuaternion(UnityBridge.GetRotation(atvTr));
                _hasLocalAtvHeading = true;
                Vector3 atvPos = UnityBridge.GetPosition(atvTr);
                pkt.InAtv = true;
                pkt.BoatPosX = atvPos.x;
                pkt.BoatPosY = atvPos.y;
                pkt.BoatPosZ = atvPos.z;
                pkt.ThrowSpeedMult = _localAtvHeadingYaw;
            }
            else
            {
                _hasLocalAtvHeading = false;
            }

            bool animBoat = !inAtv && ((pkt.AnimBools & AnimBit.Boat) != 0 || (pkt.BoatPose > 0 && pkt.BoatPose != 2));
            if (animBoat) _lastConfirmedInBoatAt = now;
            inBoat = !inAtv && (animBoat || (_wasLocalInBoat && now - _lastConfirmedInBoatAt < 0.6f));

            if (inBoat)
            {
                if (!_wasLocalInBoat) ModLog.Info("Local player is in a boat.");
                if (!UnityBridge.IsAlive(_activeLocalBoatTr) || now - _lastBoatScanTime >= 3f)
                {
                    _lastBoatScanTime = now;
                    ResolveLocalBoat(feet);
                }
                if (UnityBridge.IsAlive(_activeLocalBoatTr))
                {
                    _localBoatHeadingYaw = Quaternion.YawFromQuaternion(UnityBridge.GetRotation(_activeLocalBoatTr));
                    _hasLocalBoatHeading = true;
                    Vector3 boatPos = UnityBridge.GetPosition(_activeLocalBoatTr);
                    pkt.BoatKey = _activeLocalBoatKey;
                    pkt.BoatLength = _activeLocalBoatLen;
                    pkt.BoatPosX = boatPos.x;
                    pkt.BoatPosY = boatPos.y;
                    pkt.BoatPosZ = boatPos.z;
                }
                pkt.ThrowSpeedMult = _hasLocalBoatHeading ? _localBoatHeadingYaw : bodyYaw;
            }
            else if (_wasLocalInBoat)
            {
                ModLog.Info("Local player left the boat.");
                _localBoatTr = IntPtr.Zero;
                _sceneBoatTr = IntPtr.Zero;
                _activeLocalBoatTr = IntPtr.Zero;
                _activeLocalBoatKey = "";
                _activeLocalBoatLen = 0f;
                _hasLocalBoatHeading = false;
            }
            _wasLocalInBoat = inBoat;
            _localDrivingVehicle = (inBoat || inAtv) && !FeatureWorldAndQoL.IsRidingAsPassenger;
        }

        /// <summary>
        /// The boat is the outermost boat-named parent of the fisher; when the game does not
        /// parent the fisher, it is the scene boat nearest the feet within 8 m.
        /// </summary>
        private static void ResolveLocalBoat(Vector3 feet)
        {
            _localBoatTr = IntPtr.Zero;
            IntPtr cur = UnityBridge.GetTransformParent(_localFisherTr);
            for (int i = 0; i < 12 && UnityBridge.IsAlive(cur); i++, cur = UnityBridge.GetTransformParent(cur))
            {
                if (UnityBridge.IsValidBoatRootName(UnityBridge.GetObjectName(cur))) _localBoatTr = cur;
            }
            if (!UnityBridge.IsAlive(_localBoatTr))
            {
                IntPtr boatGo = UnityBridge.FindSceneBoatRoot(feet, 8f, out _);
                _sceneBoatTr = UnityBridge.IsAlive(boatGo) ? UnityBridge.GetTransformFromGameObject(boatGo) : IntPtr.Zero;
            }
            IntPtr boatTr = UnityBridge.IsAlive(_localBoatTr) ? _localBoatTr : _sceneBoatTr;
            if (boatTr == _activeLocalBoatTr) return;

            _activeLocalBoatTr = boatTr;
            _activeLocalBoatKey = UnityBridge.IsAlive(boatTr) ? UnityBridge.NormalizeBoatName(UnityBridge.GetObjectName(boatTr)) : "";
            _activeLocalBoatLen = 0f;
            if (UnityBridge.IsAlive(boatTr) && UnityBridge.TryGetCombinedBounds(UnityBridge.GetGameObjectFromComponent(boatTr), out Vector3 bMin, out Vector3 bMax, out _))
            {
                // The hull length is the longer horizontal side of its bounds.
                _activeLocalBoatLen = MathF.Max(bMax.x - bMin.x, bMax.z - bMin.z);
            }
            if (UnityBridge.IsAlive(boatTr))
                ModLog.Info($"Local boat '{_activeLocalBoatKey}' (length={_activeLocalBoatLen:F1} m, parented={UnityBridge.IsAlive(_localBoatTr)})");
        }

        /// <summary>
        /// The F8 bot walks a 1.5 m circle around its anchor at 0.9 m/s, facing where it goes, and
        /// goes through the same avatar updates as a remote player.
        /// </summary>
        private static void UpdateTestBot(float dt, Vector3 camPos, float now)
        {
            if (!_testBotActive) return;
            const float radius = 1.5f;
            const float angularSpeed = 0.6f;
            float a = (now - _testBotStartTime) * angularSpeed;
            var pos = new Vector3(_testBotAnchor.x + MathF.Sin(a) * radius, _testBotAnchor.y, _testBotAnchor.z + MathF.Cos(a) * radius);
            // The path's direction is (cos a, -sin a), a quarter turn past the radius.
            float yaw = MathF.Atan2(MathF.Cos(a), -MathF.Sin(a)) * (180f / MathF.PI);
            var pkt = new SyncPacket
            {
                Id = TestBotId,
                Name = "Тестовый бот",
                Scene = _currentScene,
                X = pos.x,
                Y = pos.y,
                Z = pos.z,
                Yaw = yaw,
                Speed = radius * angularSpeed,
                State = 1,
            };

            if (_testBotAvatar == null || !_testBotAvatar.IsValid)
            {
                _testBotAvatar?.Destroy();
                _testBotAvatar = new RemotePlayerAvatar(TestBotId, pkt.Name, pos, yaw, _config.ModelScale, _config.ShowNameplates, _config.CharacterPrefab, _customObj, _customTexPath);
            }
            _testBotAvatar.SetTargetState(pkt);
            _testBotAvatar.UpdateVehiclePreUpdate(dt, now);
            _testBotAvatar.UpdateFrame(dt, camPos, now);
        }
    }
}
