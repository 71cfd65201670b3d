// Stand-in for the phone's Xamarin.Forms platform (the Android renderers are not rebuilt): the
// platform services, the system resources and the keyboard helper that the app expects, and the
// Appearing and Disappearing calls a platform makes as pages are pushed and popped. Nothing is
// drawn; there is one UI thread, the caller's, so work sent to the main thread runs at once.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BelvaVan;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Host
{
    public static class HeadlessPlatform
    {
        static bool _initialized;

        /// <summary>
        /// Does what the phone does before the app runs, then starts it: a new App as
        /// Application.Current, OnStart, and the first page's Appearing.
        /// </summary>
        public static App StartApp()
        {
            if (!_initialized)
            {
                Device.PlatformServices = new PlatformServices();
                DependencyService.Register<ISystemResourcesProvider, SystemResources>();
                DependencyService.Register<IKeyboardHelper, KeyboardHelper>();
                _initialized = true;
            }
            // The phone's personal folder always exists; here it is made under HOME.
            Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create);
            var app = new App();
            Application.Current = app;
            if (app.MainPage is NavigationPage navigation)
            {
                navigation.Pushed += (s, e) => Switch(navigation, e.Page, navigation.CurrentPage);
                navigation.Popped += (s, e) => Switch(navigation, e.Page, navigation.CurrentPage);
            }
            app.SendStart();
            app.MainPage.SendAppearing();
            return app;
        }

        static void Switch(NavigationPage navigation, Page leaving, Page coming)
        {
            if (leaving == coming)
                leaving = navigation.Navigation.NavigationStack.Reverse().Skip(1).FirstOrDefault();
            leaving?.SendDisappearing();
            coming?.SendAppearing();
        }

        class KeyboardHelper : IKeyboardHelper
        {
            /// <summary>
            /// Hiding the keyboard takes the focus off the focused element of the current page, as
            /// the platform does; the element then raises Unfocused.
            /// </summary>
            public void HideKeyboard()
            {
                Page page = Application.Current.MainPage;
                if (page is NavigationPage navigation)
                    page = navigation.CurrentPage;
                VisualElement focused = Elements(page).OfType<VisualElement>().FirstOrDefault(e => e.IsFocused);
                ((IVisualElementController)focused)?.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
            }

            /// <summary>An element's logical descendants; a ListView's cells are not among its logical children.</summary>
            static IEnumerable<Element> Elements(Element parent)
            {
                IEnumerable<Element> children = ((IElementController)parent).LogicalChildren;
                if (parent is ListView list)
                    children = children.Concat(((ITemplatedItemsView<Cell>)list).TemplatedItems);
                foreach (Element child in children)
                {
                    yield return child;
                    foreach (Element inner in Elements(child))
                        yield return inner;
                }
            }
        }

        class SystemResources : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources()
            {
                return new ResourceDictionary();
            }
        }

        class PlatformServices : IPlatformServices
        {
            public bool IsInvokeRequired => false;

            public OSAppTheme RequestedTheme => OSAppTheme.Light;

            public string RuntimePlatform => Device.Android;

            public void BeginInvokeOnMainThread(Action action) => action();

            public Ticker CreateTicker() => new TimerTicker();

            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

            public string GetHash(string input) => GetMD5Hash(input);

            public string GetMD5Hash(string input) =>
                string.Concat(MD5.HashData(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));

            public Color GetNamedColor(string name) => Color.Default;

            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                switch (size)
                {
                    case NamedSize.Micro: return 10;
                    case NamedSize.Small: return 14;
                    case NamedSize.Medium: return 17;
                    case NamedSize.Large: return 22;
                    case NamedSize.Body: return 16;
                    case NamedSize.Caption: return 12;
                    case NamedSize.Header: return 96;
                    case NamedSize.Title: return 24;
                    case NamedSize.Subtitle: return 16;
                    default: return 14;
                }
            }

            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) =>
                new SizeRequest(new Size(0, 0));

            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) =>
                Task.FromResult<Stream>(new MemoryStream());

            public IIsolatedStorageFile GetUserStoreForApplication() =>
                throw new NotSupportedException("The headless host has no isolated storage.");

            public void OpenUriAction(Uri uri)
            {
            }

            public void QuitApplication()
            {
            }

            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Timer timer = null;
                timer = new Timer(_ =>
                {
                    if (!callback())
                        timer.Dispose();
                }, null, interval, interval);
            }
        }

        class TimerTicker : Ticker
        {
            Timer _timer;

            protected override void EnableTimer()
            {
                _timer = new Timer(_ => SendSignals(), null, 16, 16);
            }

            protected override void DisableTimer()
            {
                _timer?.Dispose();
                _timer = null;
            }
        }
    }
}
