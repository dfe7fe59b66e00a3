// Stand-in for RoR2's RoR2.Projectile and RoR2.Audio namespaces: src/ names them in usings but uses
// none of their types, and a C# namespace exists only with a type in it.
namespace RoR2.Projectile { internal static class NamespaceAnchor { } }
namespace RoR2.Audio { internal static class NamespaceAnchor { } }
