/*
 * Holds partner metadata as plain mutable properties with no logic: a PartnerInfo groups a numeric
 * partner id with one BrandInfo (names, web links, support contact, license text) and one Design
 * (theme flags plus a colour palette per mode).
 */
using PRIBETIX.Shared;

namespace PRIBETIX.Domain.Models
{
    #region PartnerInfo

    /// <summary>
    ///  object model to reflect partner metadata gathered from backend in PRIBETIX.
    /// </summary>
    public class PartnerInfo
    {
        public int PartnerId {  get; set; }
        /// <summary>
        /// Reference-typed members such as this start as null, so readers must check them before
        /// walking into the nested objects.
        /// </summary>
        public BrandInfo BrandInfo { get; set; }
        public Design Design { get; set; }
    }

    public class BrandInfo
    {
        public string BrandName { get; set; }
        public string CompanyName { get; set; }
        public string ProductName { get; set; }
        public string FullProductName { get; set; }
        public string WebsiteUrl { get; set; }
        public string ProductUrl { get; set; }
        public string BuyNowUrl { get; set; }
        public string ActivationGuideUrl { get; set; }
        public string ThankYouPageUrl { get; set; }
        public string UninstallUrl { get; set; }
        public string SupportPageUrl { get; set; }
        public string SupportPhoneNumber { get; set; }
        public string WhatsNewUrl { get; set; }
        public string EULA { get; set; }
        public bool HasCert { get; set; }
        public string DefaultDirName { get; set; }
        public string AboutDescription { get; set; }
    }

    public class Design
    {
        public bool DarkModeDefault { get; set; }
        /// <summary>
        /// Only a flag; no image source is stored here.
        /// </summary>
        public bool FormBackgroundImg { get; set; }
        /// <summary>
        /// Each palette is a separate object and either may be null.
        /// </summary>
        public ColorPalette LightMode { get; set; }
        public ColorPalette DarkMode { get; set; }
    }

    #endregion
}
