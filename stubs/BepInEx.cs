// Stand-in for BepInEx: the base class of a plug-in and the attribute that names it.
using System;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour { }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute { public BepInPlugin(string GUID, string Name, string Version) { } }
}
