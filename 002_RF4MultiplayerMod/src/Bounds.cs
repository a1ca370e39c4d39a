/*
 * Center-and-extents box, the out type of the native renderer-bounds delegate.
 */
namespace RF4MultiplayerMod;

internal struct Bounds { public Vector3 center; public Vector3 extents; }
