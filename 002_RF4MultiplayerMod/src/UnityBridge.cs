/*
 * Declares the shared state of a static, partial bridge class. It holds native handles stored as
 * nint for classes, managed Type objects, fields and methods, plus typed delegates for internal
 * calls. No field has an initializer, so every handle starts at zero and every delegate starts as
 * null. Code that reads one must therefore run after it has been assigned. Boolean flags named
 * Resolved or Built sit beside groups of handles that are filled later, so a group can be looked
 * up once and reused. The four primitive constants are plain integers, so no enum type has to be
 * resolved to pass them.
 */
namespace RF4MultiplayerMod;

/// <summary>
/// Thin wrapper over the Il2Cpp internal-call bridge. Resolves UnityEngine /
/// Assembly-CSharp types and methods by metadata-token name, holds live
/// type objects across scenes, and exposes strongly-typed helper functions
/// that hide the string-marshaling where possible.
///
/// All methods must be called on RF4's main thread.
/// </summary>
internal static partial class UnityBridge
{
    /// <summary>
    /// These match the integer values of UnityEngine.PrimitiveType (Sphere 0, Capsule 1, Cylinder
    /// 2, Cube 3). Only these four have constants here, although that enum also defines Plane and
    /// Quad.
    /// </summary>
    public const int PrimitiveSphere   = 0;
    public const int PrimitiveCapsule  = 1;
    public const int PrimitiveCylinder = 2;
    public const int PrimitiveCube     = 3;

    // Cached base/struct classes (for identity checks and instantiation).
    private static nint _objectClass;
    private static nint _cachedPtrField;
    private static nint _gameObjectClass;
    /// <summary>
    /// Fields ending in Class hold class handles, and fields ending in TypeObj hold managed Type
    /// objects, the form that Type-taking calls such as GetComponent(Type) and AddComponent(Type)
    /// need. Some types, like GameObject and Camera, keep both, while others keep only one.
    /// </summary>
    private static nint _gameObjectTypeObj;
    private static nint _transformClass;
    private static nint _cameraClass;
    private static nint _cameraTypeObj;
    private static nint _behaviourClass;
    private static nint _monoBehaviourTypeObj;
    private static nint _rendererClass;
    private static nint _rendererTypeObj;
    private static nint _colliderTypeObj;
    private static nint _rigidbodyTypeObj;
    private static nint _audioListenerTypeObj;
    private static nint _audioSourceTypeObj;
    private static nint _animatorClass;
    private static nint _animatorTypeObj;
    private static nint _resourcesClass;
    private static nint _materialClass;

    private static nint _textMeshClass;
    private static nint _textMeshTypeObj;
    private static nint _meshClass;
    private static nint _meshFilterClass;
    private static nint _meshFilterTypeObj;
    private static nint _meshRendererTypeObj;
    private static nint _skinnedMeshRendererTypeObj;
    private static nint _rf4FishTypeObj;

    private static nint _lineRendererClass;
    private static nint _lineRendererTypeObj;

    // Light + misc classes we resolve once for colouring.
    private static nint _lightClass;
    private static nint _lightTypeObj;

    // Asset-bundle / Texture / Image classes for branding.
    private static nint _texture2DClass;
    private static nint _imageConversionClass;
    private static nint _shaderClass;

    private static nint _sceneManagerClass;
    private static nint _sceneClass;

    private static nint _vector3Class;
    private static nint _vector2Class;
    private static nint _int32Class;
    private static nint _byteClass;

    // GameObject ctors / factories
    private static nint _goCtorString;
    private static nint _goCreatePrimitive;
    private static nint _goGetComponentType;
    private static nint _goGetComponentsType;
    /// <summary>
    /// Numeric suffixes on method handles tell overloads apart by parameter count.
    /// GetComponentsInChildren with 1 takes only the Type, and with 2 it also takes the
    /// include-inactive flag.
    /// </summary>
    private static nint _goGetComponentsInChildren2;
    private static nint _goGetComponentsInChildren1;
    private static nint _goAddComponentType;
    private static nint _goSetActive;
    private static nint _goGetActiveInHierarchy;

    // Object lifecycle
    private static nint _objectDestroy1;
    private static nint _objectInstantiate1;
    /// <summary>
    /// The Instantiate overloads with a parent differ the same way: the three-parameter form adds a
    /// bool after the parent Transform, and the two-parameter form omits it.
    /// </summary>
    private static nint _objectInstantiateParent3;
    private static nint _objectInstantiateParent2;
    private static nint _objectDestroyImmediate1;

    // Persistent holder for locally-spawned props.
    private static nint _spawnHolderGo;
    private static nint _spawnHolderTr;

    // Resources.Load<T>(name) per type — used to fetch audio etc.
    private static nint _resourcesLoad2;

    // Behaviour enabled
    private static nint _behaviourSetEnabled;
    private static nint _behaviourGetEnabled;

    // Light
    private static nint _lightGetType;
    private static nint _lightSetType;
    private static nint _lightGetIntensity;
    private static nint _lightSetIntensity;
    private static nint _lightGetRange;
    private static nint _lightSetRange;
    private static nint _lightSetSpotAngle;
    private static nint _lightSetColor;

    // Renderer
    private static nint _rendererSetEnabled;
    private static nint _rendererSetShadowCastingMode;
    private static nint _rendererGetEnabled;

    // SkinnedMeshRenderer
    private static nint _smrSetUpdateWhenOffscreen;

    // Animator
    private static nint _animatorSetApplyRootMotion;
    private static nint _animatorSetUpdateMode;
    /// <summary>
    /// The Str variants take the Animator parameter name as a string, which has to be marshaled on
    /// every call. The ID delegates further down take the int hash that Animator.StringToHash
    /// produces from the same name, so a hash computed once can be reused.
    /// </summary>
    private static nint _animatorSetFloatStr;
    private static nint _animatorSetIntStr;
    private static nint _animatorSetBoolStr;
    private static nint _animatorGetFloatStr;
    private static nint _animatorGetIntStr;
    private static nint _animatorGetBoolStr;

    // Object
    private static nint _objectGetName;

    // Object.FindObjectsOfType(Type type [, Boolean includeInactive]).
    private static nint _objectFindObjectsOfType2;
    private static nint _objectFindObjectsOfType1;

    // Resources.FindObjectsOfTypeAll(Type).
    private static nint _resourcesFindObjectsOfTypeAll1;

    // Component
    private static nint _componentGetGameObject;

    // Transform
    private static nint _transformGetParent;
    private static nint _transformGetChildCount;
    private static nint _transformGetChild;

    // Terrain
    private static nint _terrainGetActive;
    private static nint _terrainSampleHeight;
    private static nint _terrainGetPosition;

    // LineRenderer
    private static nint _lrGetUseWorldSpace;
    private static nint _lrSetUseWorldSpace;
    private static nint _lrSetPositionCount;
    private static nint _lrGetPositionCount;
    private static nint _lrSetPosition;
    private static nint _lrGetPosition;
    private static nint _lrSetStartWidth;
    private static nint _lrSetEndWidth;
    private static nint _lrSetStartColor;
    private static nint _lrSetEndColor;

    // Renderer / Material
    private static nint _rendererGetMaterial;
    private static nint _rendererGetSharedMaterial;
    private static nint _rendererSetMaterial;
    private static nint _rendererGetBounds;
    private static nint _materialGetColor;
    /// <summary>
    /// The plain color and main-texture handles reach Material's default properties. The ByName
    /// variants take a shader property name string instead, so they can reach any named property.
    /// </summary>
    private static nint _materialGetColorByName;
    private static nint _materialGetMainTexture;
    private static nint _materialGetTextureByName;
    private static nint _materialGetShader;
    private static nint _materialSetColor;
    private static nint _materialSetColorByName;
    private static nint _materialSetMainTexture;
    private static nint _materialCtorShader;
    private static nint _shaderFind;
    /// <summary>
    /// The count, name and type handles are used together to walk a shader's properties by index,
    /// from 0 to count minus 1.
    /// </summary>
    private static nint _shaderGetPropertyCount;
    private static nint _shaderGetPropertyName;
    private static nint _shaderGetPropertyType;

    // TextMesh
    private static nint _textMeshSetText;
    private static nint _textMeshSetFontSize;
    private static nint _textMeshSetCharSize;
    private static nint _textMeshSetAnchor;
    private static nint _textMeshSetAlignment;
    private static nint _textMeshSetColor;

    // SceneManager / Scene
    private static nint _sceneManagerGetActiveScene;
    private static nint _sceneGetName;

    // Mesh
    private static nint _meshCtor;
    private static nint _meshSetVertices;
    private static nint _meshSetNormals;
    private static nint _meshSetUV;
    private static nint _meshSetTriangles;
    private static nint _meshRecalcNormals;
    private static nint _meshRecalcBounds;
    private static nint _meshFilterSetSharedMesh;

    // Texture2D / RenderTexture / Graphics / ImageConversion.
    private static nint _tex2DCtor2;
    /// <summary>
    /// The ReadPixels handles are the overloads with three and four parameters: the four-parameter
    /// one adds a bool after the Rect and the two destination coordinates.
    /// </summary>
    private static nint _tex2DReadPixels3;
    private static nint _tex2DReadPixels4;
    private static nint _tex2DGetPixel2;
    private static nint _tex2DApply0;
    private static nint _rtGetTemporary2;
    /// <summary>
    /// The GetTemporary handles follow the same suffix scheme: the three-parameter overload adds a
    /// depth-buffer argument after width and height.
    /// </summary>
    private static nint _rtGetTemporary3;
    private static nint _rtReleaseTemporary;
    private static nint _rtGetActive;
    private static nint _rtSetActive;
    private static nint _graphicsBlit2;
    private static nint _sampleTex2D;
    private static nint _imageConvLoadImage2;

    // AssetBundle static + instance methods.
    private static nint _abUnloadMethod;

    // -- ICall delegate wrappers, cached at init time.
    private static CameraGetMainDel _icallCameraGetMain = null!;

    private static ComponentGetTransformDel _icallComponentGetTransform = null!;

    private static GameObjectGetTransformDel _icallGameObjectGetTransform = null!;

    /// <summary>
    /// One delegate shape is shared by position, local position and scale, so only the field name
    /// tells which Transform property a delegate reaches. Swapping two assignments would still
    /// compile but would read or write the wrong property.
    /// </summary>
    private static TransformGetVec3Del _icallTransformGetPos = null!;

    private static TransformSetVec3Del _icallTransformSetPos = null!;
    private static TransformSetVec3Del _icallTransformSetLocalPos = null!;
    private static TransformGetVec3Del _icallTransformGetLocalScale = null!;
    private static TransformGetVec3Del _icallTransformGetLossyScale = null!;
    private static TransformSetVec3Del _icallTransformSetLocalScale = null!;

    private static TransformGetQuatDel _icallTransformGetRot = null!;

    private static TransformSetQuatDel _icallTransformSetRot = null!;
    private static TransformGetQuatDel _icallTransformGetLocalRot = null!;
    private static TransformSetQuatDel _icallTransformSetLocalRot = null!;

    private static TransformSetParentDel _icallTransformSetParent = null!;

    private static TimeGetFloatDel _icallTimeDeltaTime = null!;
    private static TimeGetFloatDel _icallTimeRealtime = null!;
    private static TimeGetIntDel _icallTimeFrameCount = null!;

    /// <summary>
    /// These delegates work in pairs with the string-based Animator handles above. A name goes
    /// through StringToHash first, and the resulting int is then passed to the Bool, Float or Int
    /// getter or setter.
    /// </summary>
    private static AnimStringToHashDel _icallAnimStringToHash = null!;
    private static AnimGetBoolIDDel _icallAnimGetBoolID = null!;
    private static AnimSetBoolIDDel _icallAnimSetBoolID = null!;
    private static AnimGetFloatIDDel _icallAnimGetFloatID = null!;
    private static AnimSetFloatIDDel _icallAnimSetFloatID = null!;
    private static AnimGetIntIDDel _icallAnimGetIntID = null!;
    private static AnimSetIntIDDel _icallAnimSetIntID = null!;

    private static LrGetIntDel _icallLrGetPosCount = null!;
    private static LrSetIntDel _icallLrSetPosCount = null!;
    private static LrGetBoolDel _icallLrGetUseWorldSpace = null!;
    private static LrSetBoolDel _icallLrSetUseWorldSpace = null!;
    private static LrSetFloatDel _icallLrSetStartWidth = null!;
    private static LrSetFloatDel _icallLrSetEndWidth = null!;
    private static LrGetPosDel _icallLrGetPos = null!;
    private static LrSetPosDel _icallLrSetPos = null!;
    private static LrGetColorDel _icallLrGetStartColor = null!;
    private static LrSetColorDel _icallLrSetStartColor = null!;
    private static LrSetColorDel _icallLrSetEndColor = null!;

    private static LightSetColorDel _icallLightSetColor = null!;

    private static RendererGetBoundsDel _icallRendererGetBounds = null!;

    // AssetBundle + Shader delegates.
    private static AbGetAllLoadedDel _icallAbGetAllLoaded = null!;
    private static AbLoadFromFileDel _icallAbLoadFromFile = null!;
    private static AbGetAllAssetNamesDel _icallAbGetAllAssetNames = null!;
    private static AbLoadAssetDel _icallAbLoadAsset = null!;
    private static AbUnloadDel _icallAbUnload = null!;

    /// <summary>
    /// Managed Type object for <c>UnityEngine.Renderer</c>.
    /// </summary>
    public static nint RendererTypeObj => _rendererTypeObj;

    /// <summary>
    /// True after <see cref="Init"/> has resolved every method we depend on.
    /// </summary>
    public static bool Initialized { get; private set; }

    private static bool _loggedBoatSearch;
    private static nint _charControllerTypeObj;

    // Physics / rigidbody / cursor helpers (resolved lazily).
    private static nint _physicsSyncTransformsMethod;
    private static nint _physicsGetFixedTimeMethod;
    private static nint _cursorGetVisibleMethod;
    private static nint _rbGetIsKinematicMethod;
    private static nint _rbGetVelocityMethod;
    private static nint _rbSetVelocityMethod;
    private static nint _rbGetPositionMethod;
    private static nint _rbSetPositionMethod;
    /// <summary>
    /// A separate flag is kept because a zero handle alone cannot tell apart a group that has not
    /// been looked up yet from one that was looked up and came back empty.
    /// </summary>
    private static bool _physicsHelpersResolved;

    private static bool _bundleIndexBuilt;

    private static bool _rodReelIndexBuilt;

    private static int _stickyBaitMisses;

    private static bool _loggedReelPartsOnce;
    private static bool _loggedAnimDiag;

    private static nint _colliderSetEnabled;
    /// <summary>
    /// This follows the same pattern as the physics helpers: one handle paired with its own flag.
    /// </summary>
    private static bool _colliderSetEnabledResolved;

    /// <summary>
    /// This flag covers three handles at once: a class, a field on it and a method. The three are
    /// therefore treated as one unit rather than resolved piecemeal.
    /// </summary>
    private static bool _waterLevelResolved;
    private static nint _waterClass;
    private static nint _waterInstanceField;
    private static nint _waterLevelMethod;

    // Ocean sea-level lookup.
    private static nint _oceanClass;
    /// <summary>
    /// Two handles form a second sea-level source: an instance getter and a sea-level getter on the
    /// same class.
    /// </summary>
    private static nint _oceanGetInstance;
    private static nint _oceanGetSeaLevel;

    private static ObjMeshData _rippleRingMeshData;

    /// <summary>
    /// A single flag covers the whole group below, which includes class handles, field handles, a
    /// Type object, a method handle and a cached component pointer.
    /// </summary>
    private static bool _fisherApiResolved;
    private static nint _fisherClass;
    private static nint _fisherTypeObj;
    private static nint _fisherWalkField;
    private static nint _fisherSetInHandField;
    private static nint _fishingSetClass;
    private static nint _fishingSetGetRod;
    private static nint _cachedFisherComp;

    // -----------------------------------------------------------------------
    // Branding: UI image / texture / label helpers.
    // -----------------------------------------------------------------------
    private static bool _uiBrandingResolved;
    private static nint _uiImageTypeObj;
    private static nint _uiImageGetSprite;
    private static nint _uiImageSetSprite;
    private static nint _uiImageSetPreserveAspect;
    private static nint _uiRawImageTypeObj;
    private static nint _uiRawImageGetTexture;
    private static nint _uiRawImageSetTexture;
    private static nint _nguiTextureTypeObj;
    private static nint _nguiTextureGetMainTex;
    private static nint _nguiTextureSetMainTex;
    private static nint _nguiLabelTypeObj;
    private static nint _nguiLabelGetText;
    private static nint _nguiLabelSetText;
    /// <summary>
    /// The suffix marks the four-parameter overload of Sprite.Create: a texture, a Rect, a pivot
    /// and a pixels-per-unit value.
    /// </summary>
    private static nint _spriteCreate4;
    private static nint _texGetWidth;
    private static nint _texGetHeight;
    /// <summary>
    /// The hideFlags setter on UnityEngine.Object controls whether an object shows in the hierarchy
    /// and whether it is saved or unloaded with the scene.
    /// </summary>
    private static nint _objSetHideFlags;
}
