using System;

namespace RF4MultiplayerMod
{
    internal sealed partial class RemotePlayerAvatar
    {
        private const int SmoothLinePointCount = 24;
        private const int StandLinePointCount = 12;

        // Scratch buffers for the rod curve and the line, reused every frame.
        private readonly Vector3[] _rodWorldPts = new Vector3[RigAndRodSync.RodPointCount];
        private readonly Vector3[] _smoothRodPts = new Vector3[SmoothRodSegCount + 1];
        private readonly Vector3[] _lineWorldPts = new Vector3[RigAndRodSync.LinePointCount];
        private readonly Vector3[] _smoothLinePts = new Vector3[SmoothLinePointCount];
        private readonly Vector3[] _leaderPts = new Vector3[2];
        private readonly Vector3[] _hookShapePts = new Vector3[6];
        private readonly Vector3[] _wormShapePts = new Vector3[7];
        private bool _bobberShown;
        private bool _hookShown;

        // Hook wire in hook-local space: the eye on top, the shank down, the bend and the point.
        private static readonly Vector3[] HookShapeLocal =
        {
            new Vector3(0f, 0.012f, 0f),
            new Vector3(0f, -0.004f, 0f),
            new Vector3(0.003f, -0.008f, 0f),
            new Vector3(0.007f, -0.0065f, 0f),
            new Vector3(0.008f, -0.002f, 0f),
            new Vector3(0.006f, 0.002f, 0f),
        };

        /// <summary>
        /// Draws the main rod from the packet's curve: in the hand, the RodPointCount points are
        /// relative to the rod socket in its own axes; on the main stand (PlacedRod bit), they are
        /// world offsets from the placed anchor in BaitName, and the stand is set under the rod.
        /// The curve is eased towards each new packet, then either the real rod prefab's bones are
        /// bent along it or the procedural blank, grips, rings and reel are laid along it. The tip
        /// is kept for the fishing line.
        /// </summary>
        private void UpdateBendingRod(float dt, SyncPacket pkt)
        {
            bool placed = pkt != null && (pkt.AnimBools & AnimBit.PlacedRod) != 0;
            bool rodInLeftHand = pkt != null && (pkt.AnimBools & AnimBit.RodInLeftHand) != 0;
            string rodKey = "", reelKey = "";
            bool hasPlacedAnchor = false;
            Vector3 placedAnchor = Vector3.Zero;
            if (pkt != null)
                SplitTackleNames(pkt.BaitName, out _, out rodKey, out reelKey, out _, out _, out hasPlacedAnchor, out placedAnchor);
            nint socket = rodInLeftHand && UnityBridge.IsAlive(_remoteRodSocketL) ? _remoteRodSocketL : _remoteRodSocket;

            bool show = pkt != null && pkt.RodVisible && _hasRodCurve && UnityBridge.IsAlive(_rodContainerGo)
                        && (placed ? hasPlacedAnchor : UnityBridge.IsAlive(socket));
            if (show != _rodShown)
            {
                _rodShown = show;
                if (UnityBridge.IsAlive(_rodContainerGo)) UnityBridge.SetActive(_rodContainerGo, show);
            }
            if (!show)
            {
                _mainStand.SetShown(false);
                return;
            }

            float k = 1f - MathF.Exp(-16f * dt);
            for (int i = 0; i < _curRodRelPts.Length; i++)
                _curRodRelPts[i] = Vector3.Lerp(_curRodRelPts[i], _tgtRodRelPts[i], k);

            if (placed)
            {
                for (int i = 0; i < _rodWorldPts.Length; i++) _rodWorldPts[i] = placedAnchor + _curRodRelPts[i];
            }
            else
            {
                Vector3 sockPos = UnityBridge.GetPosition(socket);
                Quaternion sockRot = UnityBridge.GetRotation(socket);
                for (int i = 0; i < _rodWorldPts.Length; i++) _rodWorldPts[i] = sockPos + sockRot.Rotate(_curRodRelPts[i]);
            }
            RigAndRodSync.EvaluateCatmullRom(_rodWorldPts, _smoothRodPts);

            Vector3 butt = _smoothRodPts[0];
            Vector3 tip = _smoothRodPts[_smoothRodPts.Length - 1];
            Vector3 chord = tip - butt;
            float chordLen = chord.Magnitude;
            // A collapsed curve has no direction to lay a rod along.
            if (chordLen < 0.05f) return;
            Vector3 rodDir = chord.Normalized;
            var horizDir = new Vector3(rodDir.x, 0f, rodDir.z);
            horizDir = horizDir.Magnitude > 0.001f ? horizDir.Normalized : new Vector3(0f, 0f, 1f);
            // The part of straight down at right angles to the rod, as for the parked rods.
            Vector3 downDir = new Vector3(0f, -1f, 0f) - rodDir * -rodDir.y;
            downDir = downDir.Magnitude > 0.0001f ? downDir.Normalized : horizDir;

            if (placed)
            {
                _mainStand.SetShown(true);
                _mainStand.Place(butt, butt + rodDir * MathF.Min(chordLen * 0.4f, 0.95f), rodDir);
            }
            else
            {
                _mainStand.SetShown(false);
            }

            int rodStyle = pkt!.RodStyle;
            bool hasReel = pkt.HasReel;
            EnsureRealRodAndReel(rodKey, reelKey, hasReel, rodStyle);
            bool useRealRod = _realRodValid && UnityBridge.IsAlive(_realRodTr);
            bool showProcedural = !useRealRod;
            if (showProcedural != _proceduralRodPartsShown || (showProcedural && hasReel != _ringsShown))
                SetProceduralRodPartsVisible(showProcedural, hasReel);

            Vector3 reelPos;
            Vector3 reelDir = rodDir;
            if (useRealRod)
            {
                tip = PoseRealRod(butt, rodDir, downDir, chordLen);
                reelPos = butt + rodDir * 0.035f;
                if (UnityBridge.IsAlive(_realRodReelSocketTr))
                {
                    Vector3 socketPos = UnityBridge.GetPosition(_realRodReelSocketTr);
                    // The rod's own reel seat is used only within 0.75 m of the butt.
                    if (Vector3.Distance(socketPos, butt) < 0.75f) reelPos = socketPos;
                }
            }
            else
            {
                ApplyProceduralRodLook(rodKey, rodStyle, pkt.RodColor);
                PoseProceduralRod(hasReel, downDir, out reelPos, out reelDir);
            }
            _lastRodTipWorld = tip;

            if (hasReel != _reelShown && UnityBridge.IsAlive(_rodReelGo))
            {
                _reelShown = hasReel;
                UnityBridge.SetActive(_rodReelGo, hasReel);
            }
            if (hasReel && UnityBridge.IsAlive(_rodReelTr))
            {
                var reelHoriz = new Vector3(reelDir.x, 0f, reelDir.z);
                reelHoriz = reelHoriz.Magnitude > 0.001f ? reelHoriz.Normalized : horizDir;
                UnityBridge.SetPosition(_rodReelTr, reelPos);
                UnityBridge.SetRotation(_rodReelTr, Quaternion.ReelRotationOnRod(reelDir, reelHoriz, _reelIsTopMount));
                UpdateReelCrankSpin(dt, reelPos, placed, rodInLeftHand);
            }
        }

        /// <summary>
        /// Puts the real rod's root on the butt, turned onto the chord, then bends its spine from
        /// the root out: each bone is turned, at most 8 degrees a frame, so its segment follows the
        /// curve's tangent at the same fraction of the chord. Returns the real tip.
        /// </summary>
        private Vector3 PoseRealRod(Vector3 butt, Vector3 rodDir, Vector3 downDir, float chordLen)
        {
            // Bones go back to rest first, so the bend never adds up from frame to frame.
            for (int b = 0; b < _realRodBones.Length; b++)
            {
                if (UnityBridge.IsAlive(_realRodBones[b])) UnityBridge.SetLocalRotation(_realRodBones[b], _realRodRestLocalRots[b]);
            }
            UnityBridge.SetPosition(_realRodTr, butt);
            UnityBridge.SetRotation(_realRodTr, Quaternion.MapBasis(_realRodRestFwd, _realRodRestDown, rodDir, downDir));

            for (int b = 1; b < _realRodBones.Length - 1; b++)
            {
                nint bone = _realRodBones[b];
                nint nextBone = _realRodBones[b + 1];
                if (!UnityBridge.IsAlive(bone) || !UnityBridge.IsAlive(nextBone)) continue;
                Vector3 bonePos = UnityBridge.GetPosition(bone);
                Vector3 segDir = (UnityBridge.GetPosition(nextBone) - bonePos).Normalized;
                if (segDir.Magnitude < 0.0001f) continue;
                float u = Math.Clamp(Vector3.Dot(bonePos - butt, rodDir) / chordLen, 0f, 1f);
                RigAndRodSync.EvaluatePolylineAndTangent(_smoothRodPts, u, out _, out Vector3 tangent);
                UnityBridge.SetRotation(bone, Quaternion.FromToRotationClamped(segDir, tangent, 8f) * UnityBridge.GetRotation(bone));
            }

            nint tipBone = _realRodBones.Length > 0 ? _realRodBones[_realRodBones.Length - 1] : IntPtr.Zero;
            return UnityBridge.IsAlive(tipBone) ? UnityBridge.GetPosition(tipBone) : _smoothRodPts[_smoothRodPts.Length - 1];
        }

        /// <summary>
        /// Lays the procedural rod along the smoothed curve: one tapering cylinder per curve
        /// segment (SegRadii is the blank's thickness there), the rear grip at the butt, and with a reel the reel seat 12% up the rod (0.2 to
        /// 0.42 m), the fore grip above it and 8 guide rings on the reel side from 0.35 m past the
        /// seat to the tip. The ferrule sits halfway.
        /// </summary>
        private void PoseProceduralRod(bool hasReel, Vector3 downDir, out Vector3 reelPos, out Vector3 reelDir)
        {
            for (int i = 0; i < _rodSegTrs.Length; i++)
                PlaceCylinder(_rodSegTrs[i], _smoothRodPts[i], _smoothRodPts[i + 1], SegRadii[i]);

            float length = 0f;
            for (int i = 1; i < _smoothRodPts.Length; i++) length += Vector3.Distance(_smoothRodPts[i - 1], _smoothRodPts[i]);
            float reelAt = hasReel ? Math.Clamp(length * 0.12f, 0.2f, 0.42f) : 0f;

            float rearGripEnd = hasReel ? reelAt - 0.04f : MathF.Min(0.32f, length * 0.2f);
            PlaceCylinder(_rodRearGripTr, PointOnRod(0.01f, length, out _), PointOnRod(rearGripEnd, length, out _), 0.03f);
            if (hasReel)
                PlaceCylinder(_rodForeGripTr, PointOnRod(reelAt + 0.06f, length, out _), PointOnRod(reelAt + 0.2f, length, out _), 0.026f);
            PlaceCylinder(_rodFerruleTr, PointOnRod(length * 0.5f - 0.012f, length, out _), PointOnRod(length * 0.5f + 0.012f, length, out _), SegRadii[SmoothRodSegCount / 2] + 0.003f);

            reelPos = PointOnRod(reelAt, length, out reelDir);

            if (!hasReel) return;
            float ringStart = reelAt + 0.35f;
            // Guides sit on the reel's side of the blank: under it, or on top for a top-mounted reel.
            Vector3 ringSide = _reelIsTopMount ? downDir * -1f : downDir;
            for (int i = 0; i < _guideRingTrs.Length; i++)
            {
                if (!UnityBridge.IsAlive(_guideRingTrs[i])) continue;
                // Rings crowd towards the tip (t^0.8 spacing) and shrink from 28 mm to 8 mm.
                float t = MathF.Pow((i + 1) / (float)_guideRingTrs.Length, 0.8f);
                float at = ringStart + (length - 0.02f - ringStart) * t;
                Vector3 p = PointOnRod(at, length, out Vector3 dir);
                float diameter = 0.028f - 0.02f * t;
                UnityBridge.SetPosition(_guideRingTrs[i], p + ringSide * (diameter * 0.6f));
                UnityBridge.SetRotation(_guideRingTrs[i], Quaternion.FromUpToDirection(dir));
                UnityBridge.SetLocalScale(_guideRingTrs[i], new Vector3(diameter, 0.0015f, diameter));
            }
        }

        /// <summary>The point the given distance up the smoothed rod, with the rod's direction there.</summary>
        private Vector3 PointOnRod(float distance, float length, out Vector3 direction)
        {
            float u = length > 0.0001f ? Math.Clamp(distance / length, 0f, 1f) : 0f;
            RigAndRodSync.EvaluatePolylineAndTangent(_smoothRodPts, u, out Vector3 pos, out direction);
            return pos;
        }

        /// <summary>Stretches a cylinder part from a to b; thickness is its diameter.</summary>
        private static void PlaceCylinder(nint tr, Vector3 a, Vector3 b, float thickness)
        {
            if (!UnityBridge.IsAlive(tr)) return;
            Vector3 d = b - a;
            float len = d.Magnitude;
            if (len < 0.0001f) return;
            UnityBridge.SetPosition(tr, (a + b) * 0.5f);
            UnityBridge.SetRotation(tr, Quaternion.FromUpToDirection(d));
            // A cylinder primitive is 2 units tall and 1 wide.
            UnityBridge.SetLocalScale(tr, new Vector3(thickness, len * 0.5f, thickness));
        }

        /// <summary>
        /// Skins the procedural blank with the real rod's blank material when the rod key has one,
        /// otherwise tints it with the brand colour. Applied again only when the key, style or
        /// colour changes (EnsureRealRodAndReel clears the style on a new rod).
        /// </summary>
        private void ApplyProceduralRodLook(string rodKey, int rodStyle, int rodColor)
        {
            if (_appliedRodStyle == rodStyle && _appliedRodColor == rodColor && string.Equals(_appliedRodSkinKey, rodKey, StringComparison.Ordinal)) return;
            _appliedRodStyle = rodStyle;
            _appliedRodColor = rodColor;
            _appliedRodSkinKey = rodKey;

            nint skin = string.IsNullOrEmpty(rodKey) ? IntPtr.Zero : UnityBridge.ExtractRealRodBlankMaterial(rodKey);
            Color blank = ResolveRodBrandColor(rodKey, rodColor);
            for (int i = 0; i < _rodSegGos.Length; i++)
            {
                if (!UnityBridge.IsAlive(skin) || !UnityBridge.ApplyMaterialToGameObject(_rodSegGos[i], skin))
                    UnityBridge.SetRendererColor(_rodSegGos[i], blank);
            }
        }

        /// <summary>
        /// Draws the main line from the drawn rod tip through the packet's line points, which are
        /// world positions: 0 to 5 along the main line, 6 the hook. The points are eased towards
        /// each packet and shifted so the line leaves this avatar's own tip. A float rig gets the
        /// bobber on point 5 (on the water when close to it) and a leader down to the hook; other
        /// rigs run the line to the hook. The hook carries the real bait or a procedural one, and a
        /// hooked fish (FishName without the held-fish bit) hangs from it by its mouth.
        /// </summary>
        private void UpdateFishingLine(float dt, float now, Vector3 localCameraPos, SyncPacket pkt)
        {
            string baitKey = "", bobberKey = "", lineHex = "";
            if (pkt != null)
                SplitTackleNames(pkt.BaitName, out baitKey, out _, out _, out bobberKey, out lineHex, out _, out _);
            if (_rodShown) ApplyLineColor(lineHex);

            bool lineOut = pkt != null && _rodShown && _hasLinePts;
            SetLineShown(lineOut);
            if (!lineOut)
            {
                SetLeaderShown(false);
                SetBobberShown(false);
                SetHookShown(false);
                // Without a rod the held-fish update owns the fish.
                if (_rodShown) HideHookedFishAfterGrace(now);
                return;
            }

            float k = 1f - MathF.Exp(-14f * dt);
            for (int i = 0; i < _curLinePts.Length; i++)
                _curLinePts[i] = Vector3.Lerp(_curLinePts[i], _tgtLinePts[i], k);
            // The sender's tip and this avatar's drawn tip differ a little; the difference is
            // faded out along the line so the far end stays where the sender has it.
            Vector3 tipOffset = _lastRodTipWorld - _curLinePts[0];
            int last = _lineWorldPts.Length - 1;
            for (int i = 0; i <= last; i++)
                _lineWorldPts[i] = _curLinePts[i] + tipOffset * (1f - i / (float)last);

            bool floatRig = RigAndRodSync.IsFloatRodStyle(pkt!.RodStyle, pkt.HasReel);
            bool fishOn = !string.IsNullOrEmpty(pkt.FishName) && (pkt.AnimBools & AnimBit.HoldingFish) == 0;
            bool hasWater = UnityBridge.TryGetExactWaterLevel(out float waterY);
            Vector3 lineEnd = _lineWorldPts[last - 1];
            Vector3 hook = _lineWorldPts[last];

            // Thin lines vanish at range, so the width grows with the camera distance.
            float camDist = Vector3.Distance(localCameraPos, _lastRodTipWorld);
            float width = Math.Clamp(camDist * 0.0004f, 0.0032f, 0.012f);

            if (floatRig)
            {
                bool bobberOnWater = hasWater && MathF.Abs(lineEnd.y - waterY) < 0.6f;
                if (bobberOnWater)
                    lineEnd.y = waterY + MathF.Sin(now * 2.6f) * 0.006f;
                // Without a separate leader from the sender, the hook hangs 0.45 m under a floating
                // bobber.
                if (Vector3.Distance(hook, lineEnd) < 0.05f && bobberOnWater && !fishOn)
                    hook = lineEnd + new Vector3(0f, -0.45f, 0f);

                _lineWorldPts[last - 1] = lineEnd;
                DrawSmoothLine(_lineLr, new ReadOnlySpan<Vector3>(_lineWorldPts, 0, last), width);

                SetBobberShown(true);
                EnsureBobberModel(bobberKey);
                if (UnityBridge.IsAlive(_bobberTr))
                {
                    UnityBridge.SetPosition(_bobberTr, lineEnd);
                    UnityBridge.SetRotation(_bobberTr, Quaternion.Identity);
                }

                SetLeaderShown(true);
                _leaderPts[0] = lineEnd;
                _leaderPts[1] = hook;
                UnityBridge.SetLinePositions(_leaderLr, _leaderPts);
                UnityBridge.SetLineWidths(_leaderLr, width * 0.6f, width * 0.6f);
            }
            else
            {
                _lineWorldPts[last] = hook;
                DrawSmoothLine(_lineLr, _lineWorldPts, width);
                SetBobberShown(false);
                SetLeaderShown(false);
            }

            // The hook hangs along the last stretch of line above it.
            Vector3 above = floatRig ? lineEnd : _lineWorldPts[last - 1];
            Vector3 hookUp = (above - hook).Normalized;
            if (hookUp.Magnitude < 0.0001f) hookUp = Vector3.Up;
            SetHookShown(true);
            if (UnityBridge.IsAlive(_hookTr))
            {
                UnityBridge.SetPosition(_hookTr, hook);
                UnityBridge.SetRotation(_hookTr, Quaternion.FromUpToDirection(hookUp));
            }
            UpdateBait(baitKey, pkt.RodStyle, hook, hookUp, now);

            if (fishOn) ShowHookedFish(dt, now, pkt, hook, above, hasWater, waterY);
            else HideHookedFishAfterGrace(now);
        }

        private void DrawSmoothLine(nint lr, ReadOnlySpan<Vector3> pts, float width)
        {
            if (!UnityBridge.IsAlive(lr)) return;
            RigAndRodSync.EvaluateCatmullRom(pts, _smoothLinePts);
            UnityBridge.SetLinePositions(lr, _smoothLinePts);
            UnityBridge.SetLineWidths(lr, width, width * 0.8f);
        }

        /// <summary>
        /// The line colour comes from the sender's line hex; it is applied to the main line, the
        /// leader and the real reel's spool only when the hex changes.
        /// </summary>
        private void ApplyLineColor(string lineHex)
        {
            if (string.Equals(lineHex, _appliedLineHex, StringComparison.Ordinal)) return;
            _appliedLineHex = lineHex;
            TryParseHexColor(lineHex, 0.86f, out Color lineColor);
            UnityBridge.SetLineColor(_lineLr, lineColor);
            UnityBridge.SetLineColor(_leaderLr, new Color(lineColor.r, lineColor.g, lineColor.b, 0.8f));
            if (UnityBridge.IsAlive(_realReelGo) && TryParseHexColor(lineHex, 1f, out Color spoolColor))
                UnityBridge.TintReelSpoolLine(_realReelGo, spoolColor);
        }

        private void SetLineShown(bool show)
        {
            if (show == _lineShown || !UnityBridge.IsAlive(_lineGo)) return;
            _lineShown = show;
            UnityBridge.SetActive(_lineGo, show);
        }

        private void SetLeaderShown(bool show)
        {
            if (show == _leaderShown || !UnityBridge.IsAlive(_leaderGo)) return;
            _leaderShown = show;
            UnityBridge.SetActive(_leaderGo, show);
        }

        private void SetBobberShown(bool show)
        {
            if (show == _bobberShown || !UnityBridge.IsAlive(_bobberGo)) return;
            _bobberShown = show;
            UnityBridge.SetActive(_bobberGo, show);
        }

        private void SetHookShown(bool show)
        {
            if (show == _hookShown || !UnityBridge.IsAlive(_hookGo)) return;
            _hookShown = show;
            UnityBridge.SetActive(_hookGo, show);
        }

        /// <summary>
        /// Swaps in the real bobber prefab named by the sender; the primitive bobber shows while
        /// there is none.
        /// </summary>
        private void EnsureBobberModel(string bobberKey)
        {
            if (string.Equals(bobberKey, _loadedBobberKey, StringComparison.OrdinalIgnoreCase)) return;
            _loadedBobberKey = bobberKey;
            if (UnityBridge.IsAlive(_realBobberGo)) UnityBridge.Destroy(_realBobberGo);
            _realBobberGo = IntPtr.Zero;

            if (!string.IsNullOrEmpty(bobberKey) && UnityBridge.IsAlive(_bobberTr))
            {
                nint prefab = UnityBridge.LoadRealBobberPrefab(bobberKey);
                nint clone = UnityBridge.IsAlive(prefab) ? UnityBridge.Instantiate(prefab) : IntPtr.Zero;
                if (UnityBridge.IsAlive(clone))
                {
                    UnityBridge.StripCloneComponents(clone);
                    UnityBridge.EnsureRenderersVisible(clone);
                    nint cloneTr = UnityBridge.GetTransformFromGameObject(clone);
                    UnityBridge.SetParent(cloneTr, _bobberTr, false);
                    UnityBridge.SetLocalPosition(cloneTr, Vector3.Zero);
                    UnityBridge.SetLocalRotation(cloneTr, Quaternion.Identity);
                    UnityBridge.SetActive(clone, true);
                    _realBobberGo = clone;
                }
            }
            if (UnityBridge.IsAlive(_fallbackBobberGo)) UnityBridge.SetActive(_fallbackBobberGo, !UnityBridge.IsAlive(_realBobberGo));
        }

        /// <summary>
        /// Puts the bait on the hook. The size class comes from the bait key and rod style; the
        /// real bait prefab is loaded when the key or class changes, with the game's default worm
        /// for worm baits whose own prefab is missing. Without a real bait a worm class shows the
        /// wriggling procedural worm and a small bait the pellet. The hook wire and split shot are
        /// hidden when a real lure, which has its own hooks, is on.
        /// </summary>
        private void UpdateBait(string baitKey, int rodStyle, Vector3 hook, Vector3 hookUp, float now)
        {
            bool lureRod = RigAndRodSync.IsLureRodStyle(rodStyle);
            var sizeClass = ClassifyBaitSizeClass(baitKey, lureRod, rodStyle, lureRod ? 5 : -1);
            bool wormClass = sizeClass == UnityBridge.BaitSizeClass.LongWorm || sizeClass == UnityBridge.BaitSizeClass.Bloodworm;
            if ((int)sizeClass != _appliedBaitSizeClass || !string.Equals(baitKey, _loadedBaitKey, StringComparison.OrdinalIgnoreCase))
            {
                _appliedBaitSizeClass = (int)sizeClass;
                _loadedBaitKey = baitKey;
                if (UnityBridge.IsAlive(_realBaitGo)) UnityBridge.Destroy(_realBaitGo);
                _realBaitGo = IntPtr.Zero;

                nint prefab = string.IsNullOrEmpty(baitKey) ? IntPtr.Zero : UnityBridge.LoadRealBaitPrefab(baitKey);
                if (!UnityBridge.IsAlive(prefab) && wormClass) prefab = UnityBridge.LoadRealBaitPrefab(UnityBridge.DefaultRealWormKey);
                nint clone = UnityBridge.IsAlive(prefab) ? UnityBridge.Instantiate(prefab) : IntPtr.Zero;
                if (UnityBridge.IsAlive(clone))
                {
                    UnityBridge.StripCloneComponents(clone);
                    UnityBridge.EnsureRenderersVisible(clone);
                    UnityBridge.SetActive(clone, true);
                    UnityBridge.NormalizeBaitOrLureClone(clone, _hookTr, sizeClass);
                    _realBaitGo = clone;
                }

                bool hasRealBait = UnityBridge.IsAlive(_realBaitGo);
                if (UnityBridge.IsAlive(_wormGroupGo)) UnityBridge.SetActive(_wormGroupGo, !hasRealBait && wormClass);
                if (UnityBridge.IsAlive(_pelletGo)) UnityBridge.SetActive(_pelletGo, !hasRealBait && sizeClass == UnityBridge.BaitSizeClass.Small);
                bool lureClass = sizeClass == UnityBridge.BaitSizeClass.Lure || sizeClass == UnityBridge.BaitSizeClass.LargeLure;
                bool hookParts = !(hasRealBait && lureClass);
                if (hookParts != _floatHookPartsShown)
                {
                    _floatHookPartsShown = hookParts;
                    if (UnityBridge.IsAlive(_hookMetalGo)) UnityBridge.SetActive(_hookMetalGo, hookParts);
                    if (UnityBridge.IsAlive(_sinkerGo)) UnityBridge.SetActive(_sinkerGo, hookParts);
                }
            }

            // The wire and worm lines are world-space, so they are redrawn from the hook's pose.
            Quaternion hookRot = Quaternion.FromUpToDirection(hookUp);
            if (_floatHookPartsShown && UnityBridge.IsAlive(_hookMetalLr))
            {
                for (int i = 0; i < HookShapeLocal.Length; i++) _hookShapePts[i] = hook + hookRot.Rotate(HookShapeLocal[i]);
                UnityBridge.SetLinePositions(_hookMetalLr, _hookShapePts);
            }
            if (wormClass && !UnityBridge.IsAlive(_realBaitGo) && UnityBridge.IsAlive(_wormLr))
            {
                // The worm hangs 3 cm from the bend and wriggles sideways, more towards its tail.
                for (int i = 0; i < _wormShapePts.Length; i++)
                {
                    float t = i / (float)(_wormShapePts.Length - 1);
                    float wiggle = MathF.Sin(now * 7f + t * 5f) * 0.004f * t;
                    _wormShapePts[i] = hook + hookRot.Rotate(new Vector3(wiggle, -0.006f - t * 0.03f, 0f));
                }
                UnityBridge.SetLinePositions(_wormLr, _wormShapePts);
            }
        }

        /// <summary>
        /// Hangs the hooked fish from the hook by its mouth, facing up the line: level and
        /// twisting in the water, nose up once lifted 0.15 m clear of it. Real fish prefabs are
        /// loaded per fish key and tried again 5 s after a failure; meanwhile the procedural fish
        /// wags its tail. The scale is the sender's fish scale in ItemPower.
        /// </summary>
        private void ShowHookedFish(float dt, float now, SyncPacket pkt, Vector3 hook, Vector3 lineAbove, bool hasWater, float waterY)
        {
            _lastFishSeenAt = now;
            float scale = Math.Clamp(pkt.ItemPower > 0.1f ? pkt.ItemPower : 1f, 0.42f, 1.9f);
            _lastFishScale = scale;

            string fishKey = pkt.FishName;
            bool keyChanged = !string.Equals(fishKey, _loadedFishKey, StringComparison.OrdinalIgnoreCase);
            if (keyChanged || (!UnityBridge.IsAlive(_realFishGo) && now >= _fishLoadFailUntil))
            {
                LoadRealFish(fishKey);
                if (!UnityBridge.IsAlive(_realFishGo)) _fishLoadFailUntil = now + 5f;
            }

            Vector3 pull = lineAbove - hook;
            float horiz = MathF.Sqrt(pull.x * pull.x + pull.z * pull.z);
            bool outOfWater = hasWater && hook.y > waterY + 0.15f;
            float targetYaw = horiz > 0.001f ? MathF.Atan2(pull.x, pull.z) * 57.295776f : _smoothFishYaw;
            // Positive pitch looks down, so a fish hanging in the air points its nose up at -75.
            float targetPitch = outOfWater ? -75f : Math.Clamp(-MathF.Atan2(pull.y, MathF.Max(horiz, 0.001f)) * 57.295776f, -35f, 35f);
            targetYaw += MathF.Sin(now * (outOfWater ? 12f : 9f)) * (outOfWater ? 8f : 14f);

            // Snaps on the first frame or after a 3 m jump, otherwise eases.
            if (!_fishSmoothInit || Vector3.Distance(_smoothFishPos, hook) > 3f)
            {
                _smoothFishPos = hook;
                _smoothFishYaw = targetYaw;
                _smoothFishPitch = targetPitch;
                _fishSmoothInit = true;
            }
            else
            {
                float k = 1f - MathF.Exp(-10f * dt);
                _smoothFishPos = Vector3.Lerp(_smoothFishPos, hook, k);
                _smoothFishYaw = Quaternion.LerpAngle(_smoothFishYaw, targetYaw, k);
                _smoothFishPitch = Quaternion.LerpAngle(_smoothFishPitch, targetPitch, k);
            }
            Quaternion fishRot = Quaternion.Euler(_smoothFishPitch, _smoothFishYaw, 0f);

            _fishShown = true;
            if (UnityBridge.IsAlive(_realFishTr))
            {
                UnityBridge.SetActive(_realFishGo, true);
                if (UnityBridge.IsAlive(_fishGo)) UnityBridge.SetActive(_fishGo, false);
                UnityBridge.SetPosition(_realFishTr, _smoothFishPos - fishRot.Rotate(_realFishMouthLocal * scale));
                UnityBridge.SetRotation(_realFishTr, fishRot);
                UnityBridge.SetLocalScale(_realFishTr, new Vector3(scale, scale, scale));
            }
            else if (UnityBridge.IsAlive(_fishTr))
            {
                // The procedural fish has its mouth at its origin and the body behind it.
                UnityBridge.SetActive(_fishGo, true);
                UnityBridge.SetPosition(_fishTr, _smoothFishPos);
                UnityBridge.SetRotation(_fishTr, fishRot);
                UnityBridge.SetLocalScale(_fishTr, new Vector3(scale, scale, scale));
                if (UnityBridge.IsAlive(_fishTailTr))
                    UnityBridge.SetLocalRotation(_fishTailTr, Quaternion.Euler(0f, MathF.Sin(now * 10f) * 25f, 0f));
            }
        }

        /// <summary>The fish stays 0.85 s after the last packet that had it, so a dropped packet does not blink it.</summary>
        private void HideHookedFishAfterGrace(float now)
        {
            if (!_fishShown || now - _lastFishSeenAt < 0.85f) return;
            _fishShown = false;
            _fishSmoothInit = false;
            if (UnityBridge.IsAlive(_realFishGo)) UnityBridge.SetActive(_realFishGo, false);
            if (UnityBridge.IsAlive(_fishGo)) UnityBridge.SetActive(_fishGo, false);
        }

        /// <summary>
        /// Draws a stand or holder rod's line from the tip to its end on the water with a slight
        /// sag (2.5% of the horizontal span, 2 to 35 cm), colours it when the sender's line hex
        /// changes and makes sure it is shown.
        /// </summary>
        private static void DrawStandOrHolderFishingLine(nint lr, nint go, ref string appliedHex, string lineHex, Vector3 start, Vector3 end)
        {
            if (!UnityBridge.IsAlive(lr)) return;
            if (!string.Equals(lineHex, appliedHex, StringComparison.Ordinal))
            {
                appliedHex = lineHex;
                TryParseHexColor(lineHex, 0.86f, out Color lineColor);
                UnityBridge.SetLineColor(lr, lineColor);
            }

            Vector3 span = end - start;
            float sag = Math.Clamp(MathF.Sqrt(span.x * span.x + span.z * span.z) * 0.025f, 0.02f, 0.35f);
            Span<Vector3> pts = stackalloc Vector3[StandLinePointCount];
            for (int i = 0; i < pts.Length; i++)
            {
                float t = i / (float)(pts.Length - 1);
                Vector3 p = Vector3.Lerp(start, end, t);
                p.y -= sag * 4f * t * (1f - t);
                pts[i] = p;
            }
            UnityBridge.SetLinePositions(lr, pts);
            if (UnityBridge.IsAlive(go) && !UnityBridge.IsActiveInHierarchy(go)) UnityBridge.SetActive(go, true);
        }
    }
}
