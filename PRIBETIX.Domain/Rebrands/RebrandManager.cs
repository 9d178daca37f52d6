/*
 * Picks one partner's embedded resource set by the partner id held in configuration. If that set
 * has no "brand" entry, it falls back to a fixed partner from PartnerList. The static constructor
 * reads the brand entry once, as UTF-8 JSON bytes, into PartnerInfo. The nested static classes
 * then expose brand text, folder paths, images, colors and HTML snippets. Text and flags come from
 * the cached PartnerInfo, while images and HTML are fetched from the resource set on every read.
 * Colors and the badge and about images check the current theme on each access, so a theme switch
 * shows up on the next read with no reload.
 */
using Newtonsoft.Json;
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Text;
using PRIBETIX.Domain.Models;
using PRIBETIX.Shared.Logging;

namespace PRIBETIX.Domain.Rebrands
{
    public static class RebrandManager
    {
        /// <summary>
        /// Set once by the static constructor; every Global, BrandInfo and Paths value and the
        /// Design flags read from it.
        /// </summary>
        private static readonly PartnerInfo partnerInfo;
        /// <summary>
        /// Points at either the configured partner's resource set or the fallback partner's set,
        /// never both; all image, icon and HTML lookups go through it.
        /// </summary>
        private static readonly ResourceManager resourceManager;

        /// <summary>
        /// Runs before the first use of any member, nested classes included. If it throws, for
        /// example because the fallback set also lacks "brand" or the JSON is malformed, every
        /// later access to the type fails with TypeInitializationException.
        /// </summary>
        static RebrandManager()
        {
            resourceManager = CreateResourceManagerByPartnerId(Config.Registry.SDK.PartnerId);
            // ResourceManager finds out only at the first lookup that a partner's resource set is
            // missing, and TryGetObject turns that into false. A set that exists but has no
            // "brand" entry gives null, which the null check covers.
            if (!resourceManager.TryGetObject("brand", out var brand) || brand == null)
            {
                // The fallback set is not checked; if it has no "brand" bytes either, the
                // deserialization below throws inside the static constructor.
                resourceManager = CreateResourceManagerByPartnerId((int)PartnerList.LorreNex);
            }

            // The "brand" entry must be stored as a byte array, or this cast throws.
            partnerInfo = JsonConvert.DeserializeObject<PartnerInfo>(Encoding.UTF8.GetString((byte[])resourceManager.GetObject("brand")));
        }

        private static ResourceManager CreateResourceManagerByPartnerId(int partnerId)
        {
            // Partner id 7 gives the base name ending "Rebrands.Partner7.Resource", looked up in
            // this assembly's manifest. The invariant culture makes the number format the same
            // under any current culture.
            return new ResourceManager(string.Format(CultureInfo.InvariantCulture, "PRIBETIX.Domain.Rebrands.Partner{0}.Resource", partnerId), Assembly.GetExecutingAssembly());
        }

        /// <summary>
        /// Catches only MissingManifestResourceException. An entry that is simply absent still
        /// returns true with a null object, so callers must also check for null.
        /// </summary>
        private static bool TryGetObject(this ResourceManager resourceManager, string name, out object resourceObj)
        {
            resourceObj = null;

            try
            {
                resourceObj = resourceManager.GetObject(name);
                return true;
            }
            catch (MissingManifestResourceException exc)
            {
                Logger.Warn(exc, "An error occurred while trying to resource object.");
                return false;
            }
        }

        /// <summary>
        /// A partner's resources hold an image as a bitmap or as the bytes of its file.
        /// </summary>
        private static Bitmap ToBitmap(object resource) => resource is byte[] bytes ? new Bitmap(new MemoryStream(bytes)) : (Bitmap)resource;

        public static class Global
        {
            public static int PartnerId => partnerInfo.PartnerId;
        }

        public static class Paths
        {
            /// <summary>
            /// Both folder paths depend on DefaultDirName from the partner's brand data, so
            /// touching them triggers the static constructor. The log file sits directly inside
            /// that folder.
            /// </summary>
            public static string LocalAppDataPath => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), RebrandManager.BrandInfo.DefaultDirName);
            public static string LogFilePath => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), RebrandManager.BrandInfo.DefaultDirName, "app.log");
            /// <summary>
            /// Resolved next to the entry assembly's file, not under local application data like
            /// the two paths above.
            /// </summary>
            public static string LanguageFilesDir => System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Languages");
        }

        public static class BrandInfo
        {
            public static string BrandName               => partnerInfo.BrandInfo.BrandName;
            public static string CompanyName             => partnerInfo.BrandInfo.CompanyName;
            public static string ProductName             => partnerInfo.BrandInfo.ProductName;
            public static string FullProductName         => partnerInfo.BrandInfo.FullProductName;
            public static string WebsiteUrl              => partnerInfo.BrandInfo.WebsiteUrl;
            public static string ProductUrl              => partnerInfo.BrandInfo.ProductUrl;
            public static string BuyNowUrl               => partnerInfo.BrandInfo.BuyNowUrl;
            public static string ActivationGuideUrl      => partnerInfo.BrandInfo.ActivationGuideUrl;
            public static string ThankYouPageUrl         => partnerInfo.BrandInfo.ThankYouPageUrl;
            public static string UninstallUrl            => partnerInfo.BrandInfo.UninstallUrl;
            public static string SupportPageUrl          => partnerInfo.BrandInfo.SupportPageUrl;
            public static string WhatsNewUrl             => partnerInfo.BrandInfo.WhatsNewUrl;
            public static string EULA                    => partnerInfo.BrandInfo.EULA;
            public static string DefaultDirName          => partnerInfo.BrandInfo.DefaultDirName;
            public static bool   HasCert                 => partnerInfo.BrandInfo.HasCert;
            public static string AboutDescription        => partnerInfo.BrandInfo.AboutDescription;
            public static string SupportPhoneNumber      => partnerInfo.BrandInfo.SupportPhoneNumber;
        }

        public static class Design
        {
            /// <summary>
            /// Cast directly to Icon with no byte-array handling, so this entry must be stored as
            /// an Icon.
            /// </summary>
            public static Icon Icon                 => (Icon)resourceManager.GetObject("imgIcon");
            public static bool HasBackgroundImage   => partnerInfo.Design.FormBackgroundImg;
            /// <summary>
            /// Theme "dark" selects "imgBrandBadge_DM"; any other value, null included, selects
            /// "imgBrandBadge". When the resource is stored as bytes, each read builds a new
            /// Bitmap.
            /// </summary>
            public static Bitmap BrandBadgeImage    => ToBitmap(resourceManager.GetObject(Config.Registry.App.Settings.Theme == "dark" ? "imgBrandBadge_DM" : "imgBrandBadge"));
            public static Bitmap PCImage            => ToBitmap(resourceManager.GetObject("imgPC"));
            public static Bitmap ShieldSafeImage    => ToBitmap(resourceManager.GetObject("imgShieldSafe"));
            public static Bitmap ShieldSafeWarnImage=> ToBitmap(resourceManager.GetObject("imgShieldWarn"));
            public static Bitmap ShieldDangerImage  => ToBitmap(resourceManager.GetObject("imgShieldDanger"));
            public static Bitmap PCInfectedImage    => ToBitmap(resourceManager.GetObject("imgPCInfected"));
            public static Bitmap AboutImage         => ToBitmap(resourceManager.GetObject(Config.Registry.App.Settings.Theme == "dark" ? "imgAbout_DM" : "imgAbout"));
            public static bool DarkModeDefault      => partnerInfo.Design.DarkModeDefault;

            /// <summary>
            /// Looked up whether or not HasBackgroundImage is true; this property never consults
            /// that flag.
            /// </summary>
            public static Bitmap BackgroundImage    => ToBitmap(resourceManager.GetObject("imgBackground"));

            /// <summary>
            /// The partner's dark or light color string is parsed by ColorTranslator.FromHtml on
            /// every read, so the value must be in a form it accepts, such as "#RRGGBB" or a named
            /// color.
            /// </summary>
            public static Color FormColor           => System.Drawing.ColorTranslator.FromHtml(Config.Registry.App.Settings.Theme == "dark" ? partnerInfo.Design.DarkMode.FormColor : partnerInfo.Design.LightMode.FormColor);
            public static Color TabBackColor        => System.Drawing.ColorTranslator.FromHtml(Config.Registry.App.Settings.Theme == "dark" ? partnerInfo.Design.DarkMode.TabBackColor : partnerInfo.Design.LightMode.TabBackColor);

            public static Color BorderColor         => System.Drawing.ColorTranslator.FromHtml(Config.Registry.App.Settings.Theme == "dark" ? partnerInfo.Design.DarkMode.BorderColor : partnerInfo.Design.LightMode.BorderColor);
            public static Color LightBorderColor    => System.Drawing.ColorTranslator.FromHtml(Config.Registry.App.Settings.Theme == "dark" ? partnerInfo.Design.DarkMode.LightBorderColor : partnerInfo.Design.LightMode.LightBorderColor);

            public static Color DefaultButtonColor  => System.Drawing.ColorTranslator.FromHtml(Config.Registry.App.Settings.Theme == "dark" ? partnerInfo.Design.DarkMode.DefaultButtonColor : partnerInfo.Design.LightMode.DefaultButtonColor);
            public static Color DarkButtonColor     => System.Drawing.ColorTranslator.FromHtml(Config.Registry.App.Settings.Theme == "dark" ? partnerInfo.Design.DarkMode.DarkButtonColor : partnerInfo.Design.LightMode.DarkButtonColor);
            public static Color LightButtonColor    => System.Drawing.ColorTranslator.FromHtml(Config.Registry.App.Settings.Theme == "dark" ? partnerInfo.Design.DarkMode.LightButtonColor : partnerInfo.Design.LightMode.LightButtonColor);

            public static Color TextColor           => System.Drawing.ColorTranslator.FromHtml(Config.Registry.App.Settings.Theme == "dark" ? partnerInfo.Design.DarkMode.TextColor : partnerInfo.Design.LightMode.TextColor);
            public static Color DetectionFormColor  => System.Drawing.ColorTranslator.FromHtml(Config.Registry.App.Settings.Theme == "dark" ? partnerInfo.Design.DarkMode.DetectionFormColor : partnerInfo.Design.LightMode.DetectionFormColor);
        }

        public static class File
        {
            /// <summary>
            /// Each snippet is cast to string; an absent entry yields null, and an entry stored as
            /// another type throws.
            /// </summary>
            public static string TrialRemainingHTML => (string)resourceManager.GetObject("trialRemaining");
            public static string TrialFinishedHTML =>  (string)resourceManager.GetObject("trialFinished");
            public static string LicenseRemainingHTML => (string)resourceManager.GetObject("licenseRemaining");
            public static string LicenseExpiredHTML => (string)resourceManager.GetObject("licenseExpired");
        }
    }
}
