// Stands in for the game's home screen (KoinGames.Game.Home.Navigation and .Shell): the navigator holding the open
// tab and whether a cover sits over it, and the home shell that makes the navigator and opens tabs through it.
// The setters and methods the plug-in patches are declared on their own class and not inlined.
using System.Runtime.CompilerServices;
using KoinGames.Game.Home.Navigation;

namespace KoinGames.Game.Home.Navigation
{
    public enum HomeTab { Home, Play, Decks, Collection, Shop }

    public sealed class HomeNavigator : Il2CppSystem.Object
    {
        public HomeNavigator() { }
        public HomeNavigator(IntPtr pointer) : base(pointer) { }

        public HomeTab Current
        {
            get => Get<HomeTab>();
            [MethodImpl(MethodImplOptions.NoInlining)] set => Set(value);
        }

        public bool IsCovered
        {
            get => Get<bool>();
            [MethodImpl(MethodImplOptions.NoInlining)] set => Set(value);
        }
    }
}

namespace KoinGames.Game.Home.Shell
{
    public sealed class HomeShellController : UnityEngine.MonoBehaviour
    {
        public HomeShellController() { }
        public HomeShellController(IntPtr pointer) : base(pointer) { }

        public HomeNavigator? _navigator { get => Get<HomeNavigator>(); private set => Set(value); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize() => _navigator = new HomeNavigator();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OpenTab(HomeTab tab) => _navigator!.Current = tab;

        /// <summary>Sent by UnityEngine.Object.Destroy.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDestroy() => _navigator = null;
    }
}
