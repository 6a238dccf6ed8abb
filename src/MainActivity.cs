/*
 * Android entry activity that sets up the dialog library and version tracking, then starts
 * Xamarin.Forms and hands control to the shared App.
 */
using Android.App;
using Android.OS;

using Xamarin;
using Xamarin.Forms.Platform.Android;


namespace VelnoTo.Droid
{
    [Activity(Label = "@string/ApplicationName")]
    public class MainActivity : FormsApplicationActivity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            //Esta variables es para poder mostrar dialogos de alerta
            Acr.UserDialogs.UserDialogs.Init(this);

            Plugin.VersionTracking.CrossVersionTracking.Current.Track();

            // Forms.Init must run before LoadApplication, because creating App builds Forms pages.
            Xamarin.Forms.Forms.Init(this, bundle);
            LoadApplication(new App());
        }
    }
}
