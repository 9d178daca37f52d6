/*
 * Embeds one static table that describes each file in the release payload, along with a single
 * release version string. Each entry pairs a relative path with a 64-hex-digit value, two version
 * strings, a flag, a numeric code and a second flag. Both members are fixed at compile time or
 * type initialization, so callers read ReleaseVersion and Entries directly, with no setup and no
 * required call order.
 */
namespace PRIBETIX.Maint;

/// <summary>
/// Internal and static, so the table can be reached only within this assembly and is shared by
/// every caller without an instance.
/// </summary>
internal static class MaintenancePayloadManifest
{
    /// <summary>
    /// A dotted three-part release string kept apart from the per-file versions in Entries, none of
    /// which equals it.
    /// </summary>
    internal const string ReleaseVersion = "1.9.52";

    /// <summary>
    /// Holds 36 entries, listed in case-insensitive alphabetical order of path, with subfolders
    /// written using forward slashes. All 30 .dll and .sys entries end with true, 0x8664, true, and
    /// the six data files (html, crt, fp, hdb, ndb, txt) end with false, 0, false. The two version
    /// strings match for most binaries but differ for nfapi.dll and wsdk-web-driver.sys. Both are
    /// empty for the data files and for some binaries. They also mix dotted forms such as 1.3.1
    /// with comma-separated forms such as "1, 3, 6, 5".
    /// </summary>
    internal static readonly PayloadEntry[] Entries = new PayloadEntry[]
    {
        new("block.html", "C4746DD04CC8F9DC3B152101287ED211445D1AFB33EDBD62248A6A32B0E95E47", "", "", false, 0, false),
        new("brotlicommon.dll", "73C3EB0F41991A3DC02A759B6674BF33E32B870E556B76EEE9B7F5552DB5C93E", "", "", true, 0x8664, true),
        new("brotlidec.dll", "6B659CA9DA1E5046FA3FCDBB0B8B4FBAD4A633A27F08B884FC2C71B6D2D71118", "", "", true, 0x8664, true),
        new("brotlienc.dll", "F22EF1C823D760CBB8698038B6985E4CAE7E208BA1B4E084AAE434F4C4BCA92D", "", "", true, 0x8664, true),
        new("certs/watchdog.crt", "E551E5991425440A373AC628F1C74B5ABA7C8641BDB3BFABCC06B5893DC82FE6", "", "", false, 0, false),
        new("concrt140.dll", "549C5253B29FC9B2574FEE3E00498E9E6277E63F9A4945689B1B9401D37A97C5", "14.44.35211.0", "14.44.35211.0", true, 0x8664, true),
        new("DefaultDatabases/wsdk.fp", "B1E14FDB10552F162EED88C544B3416C55DB2162099BE45D54DFF30B86EAB065", "", "", false, 0, false),
        new("DefaultDatabases/wsdk.hdb", "BCC5B3A8E8E3862A066B7FCF554B2ECCD3ABCC7F67939EABC58D0D46BF5AFB91", "", "", false, 0, false),
        new("DefaultWebDatabases/signatures.ndb", "6F8F4360C61F35255A889767F9B1C7257A3DBBDA8781AEE16651AEC2A45C57D8", "", "", false, 0, false),
        new("json-c.dll", "36031AE7CFF4E6C16811F380CD579CE0FCB7A33AD8FC46392222AC5900C5EA31", "", "", true, 0x8664, true),
        new("libbz2.dll", "5604E024EDAA084BD89CAB2FF30AA9A85C01E250311BBACDF71C4F45B294B77E", "1.0.6", "1.0.6", true, 0x8664, true),
        new("libclamav.dll", "4BB31331396DE7B9F6E0FB3A748BCB82F7A23A36131E561AC667296FD0F79C88", "", "", true, 0x8664, true),
        new("libclammspack.dll", "735B4FD9075194C9BD6003766B01785AF7ABD9C3CB91AEC36D292B90A2AD952D", "", "", true, 0x8664, true),
        new("libclamunrar.dll", "0F56D7252F78D44AE8DFE9B08EC976D4F1C525AFD6C88F42FDA6446E353E5AF6", "", "", true, 0x8664, true),
        new("libclamunrar_iface.dll", "DC4DAC04AB19FE77E76D540A9513937615437B989132D37BDCEF0E445AA075AC", "", "", true, 0x8664, true),
        new("libcrypto-3-x64.dll", "56D110EAE8B40BBBD5FCAA09FF182A053599F03B1DE58503C6B07649384D4588", "3.5.4", "3.5.4", true, 0x8664, true),
        new("libssl-3-x64.dll", "8AA6C0D3268AF767C8457C94AA3CAA01397A44318B16C7D19AFA0E86E6314496", "3.5.4", "3.5.4", true, 0x8664, true),
        new("libxml2.dll", "9B06C87D3FA4A0BBAE4BCCC2C273F0BE3BEB1D722C6B653572E14458352E98DD", "2.15.0", "2.15.0", true, 0x8664, true),
        new("licenses/1.txt", "D35B4148A0D6B1FE855A26EED8107618A5D0C75630153A867238955249894B93", "", "", false, 0, false),
        new("log4cpp.dll", "63D8FFAFB6DC933C6A54D4845BFBBE80C74D32531832A80F511D3548934DC510", "", "", true, 0x8664, true),
        new("msvcp140.dll", "EB4F0F3108A2FD1B7D77E8FD899EC71A0E7387162192FA50CE18128B7EF7A62B", "14.44.35211.0", "14.44.35211.0", true, 0x8664, true),
        new("msvcp140_1.dll", "6C6717E8F0327DBE8258A43C3ABC99D7270A6F2E393A4D09BB4A43F04DD59730", "14.44.35211.0", "14.44.35211.0", true, 0x8664, true),
        new("msvcp140_2.dll", "C5AA3F5398EEECFE7ED55620133004CAFC3FDC07198A6A7BAD0785CAEF458669", "14.44.35211.0", "14.44.35211.0", true, 0x8664, true),
        new("msvcp140_atomic_wait.dll", "CFAF30B3719CF14A2285DB17C423C8E91179EAC90E70A30168A93CB253281A76", "14.44.35211.0", "14.44.35211.0", true, 0x8664, true),
        new("msvcp140_codecvt_ids.dll", "8FBD6ED161BE5FE857BF194DBD065AA4F16C99E78F4773E08B1B686DFA60C72B", "14.44.35211.0", "14.44.35211.0", true, 0x8664, true),
        new("nfapi.dll", "3F3BE60ED7230424577B74840315A628AC374DAD11A2427F492EC2901C6AFC2E", "1, 5, 2, 5", "1, 7, 2, 1", true, 0x8664, true),
        new("pcre2-8.dll", "EBF45F4CA28CDCA146F75A8D28B7B861ADCD4206A35784972D410B078F5469F4", "", "", true, 0x8664, true),
        new("ProtocolFilters.dll", "139D61FC2E962E4C5C2B53A84A3352ED9A141DDB07E9FACB954935F8A2825F77", "1, 3, 6, 5", "1, 3, 6, 5", true, 0x8664, true),
        new("pthreadVC3.dll", "3025548E7A81C54DE6FC441DD806FE945EEB695601F7CAB7A822BAE9BA0A7C42", "3, 0, 2, 0", "3, 0, 2, 0", true, 0x8664, true),
        new("sqlite3.dll", "543A79AC20B0B3F997E8D434978DA37AB10117F7A0B8FC45F415113101527DE2", "3.53.4", "3.53.4", true, 0x8664, true),
        new("vcruntime140.dll", "7667888BA781D9268375924600AFC1B6A4B5617492F0F3CD0F0B57FCB7F5159F", "14.44.35211.0", "14.44.35211.0", true, 0x8664, true),
        new("vcruntime140_1.dll", "92C9B5A25F147EB8E58755A3CE596120EF1EA379BE13ED136EAFAC1A75F941DB", "14.44.35211.0", "14.44.35211.0", true, 0x8664, true),
        new("wsdk-antivirus.dll", "2876DB58C401AD853BE9DA2B62EF451DB79C7FA73368420C1A586CA220CE6482", "2.5.6.1", "2.5.6.1", true, 0x8664, true),
        new("wsdk-driver.sys", "16DB4E7B338F80AC685AD9095D19138D6870FA9768A588BBCFD569D1F42BD23F", "1.2.3.0", "1.2.3.0", true, 0x8664, true),
        new("wsdk-web-driver.sys", "118617619E945B6D1F5DA11AC259D2C2A9FCCE29642486CD3D31DDB211B33614", "1.7.1.5", "6.2.9200.20557", true, 0x8664, true),
        new("zlib.dll", "5212066C93B1BDC63B78C316FB8367CB6160F03DA710C9BB1D3BC2EEC3DFB08F", "1.3.1", "1.3.1", true, 0x8664, true),
    };
}
