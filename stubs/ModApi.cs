// Stand-in for the game's mod API (com.stolenrealm.modapi): the base class of its mods.
using BepInEx;

namespace StolenRealmModAPI
{
    public abstract class StolenRealmMod : BaseUnityPlugin
    {
        private void Awake() => OnModLoaded();

        protected abstract void OnModLoaded();
    }
}
