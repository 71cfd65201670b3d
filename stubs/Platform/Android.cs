// Stand-in for the Android platform API that the app calls (Mono.Android is not served off the
// phone). A device is not rebuilt here: sound calls play nothing, and the values are those of a
// phone that reports no serial number.
namespace Android
{
    public static class Resource
    {
        public static class Id
        {
            public const int Content = 16908290;
        }
    }
}

namespace Android.OS
{
    public static class Build
    {
        /// <summary>Recent Android versions answer "unknown" to apps.</summary>
        public static string Serial => "unknown";
    }
}

namespace Android.Media
{
    public enum Stream
    {
        Notification
    }

    public enum Tone
    {
        PropAck
    }

    public class ToneGenerator
    {
        public ToneGenerator(Stream stream, int volume)
        {
        }

        public bool StartTone(Tone tone, int durationMs)
        {
            return true;
        }
    }
}

namespace Android.Views
{
    public enum SoundEffects
    {
        Click
    }

    public class View
    {
        public void PlaySoundEffect(SoundEffects effect)
        {
        }
    }
}

namespace Android.App
{
    public class Activity
    {
        readonly Android.Views.View _content = new Android.Views.View();

        public T FindViewById<T>(int id) where T : Android.Views.View
        {
            return id == Android.Resource.Id.Content ? _content as T : null;
        }
    }
}

namespace Plugin.CurrentActivity
{
    /// <summary>Stand-in for Plugin.CurrentActivity: the activity the app runs in.</summary>
    public class CrossCurrentActivity
    {
        public static CrossCurrentActivity Current { get; } = new CrossCurrentActivity();

        public Android.App.Activity Activity { get; set; } = new Android.App.Activity();
    }
}
