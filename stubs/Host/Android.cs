// Stand-in for Android's Activity, ActivityAttribute and Bundle (Android does not run here): only the
// members the app uses, plus the framework's call into OnCreate and the finishing flag the console
// screen reads.
using System;

namespace Android.OS
{
    /// <summary>The saved-state bundle. Nothing is saved between runs here, so it carries no data.</summary>
    public class Bundle
    {
    }
}

namespace Android.App
{
    using Android.OS;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
    }

    public class Activity
    {
        /// <summary>What Android's framework does when it creates the activity: it calls OnCreate.</summary>
        public void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        /// <summary>Closes the activity; the console screen ends its run when it sees this.</summary>
        public void Finish() => IsFinishing = true;

        public bool IsFinishing { get; private set; }
    }
}
