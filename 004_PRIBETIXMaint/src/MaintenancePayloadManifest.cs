namespace PRIBETIX.Maint
{
	/// <summary>
	/// Hash-checked list of payload files, where each path carries an expected digest of 64 hex
	/// digits, or 32 bytes.
	/// </summary>
	internal static class MaintenancePayloadManifest
	{
		/// <summary>
		/// Release label for the payload as a whole, which differs from the per-file version
		/// strings below and is tracked separately.
		/// </summary>
		internal const string ReleaseVersion = "1.9.100";

		/// <summary>
		/// Paths are relative to the payload root, use forward slashes for subfolders, and are kept
		/// in case-insensitive alphabetical order. Replacing or rebuilding any file changes its
		/// bytes, so its hash here has to be updated at the same time. Every .dll and .sys entry
		/// takes true, 34404, true, even json-c.dll and others whose version strings are empty.
		/// Data and text files take false, 0, false. The two version strings match except on
		/// nfapi.dll and wsdk-web-driver.sys. Comma-separated versions such as "1, 5, 2, 5" are
		/// kept exactly as written.
		/// </summary>
		internal static readonly PayloadEntry[] Entries =
		{
			new("block.html", "C4746DD04CC8F9DC3B152101287ED211445D1AFB33EDBD62248A6A32B0E95E47", "", "", false, 0, false),
			new("certs/watchdog.crt", "E551E5991425440A373AC628F1C74B5ABA7C8641BDB3BFABCC06B5893DC82FE6", "", "", false, 0, false),
			new("concrt140.dll", "549C5253B29FC9B2574FEE3E00498E9E6277E63F9A4945689B1B9401D37A97C5", "14.44.35211.0", "14.44.35211.0", true, 34404, true),
			new("DefaultDatabases/wsdk.fp", "B1E14FDB10552F162EED88C544B3416C55DB2162099BE45D54DFF30B86EAB065", "", "", false, 0, false),
			new("DefaultDatabases/wsdk.hdb", "BCC5B3A8E8E3862A066B7FCF554B2ECCD3ABCC7F67939EABC58D0D46BF5AFB91", "", "", false, 0, false),
			new("DefaultWebDatabases/signatures.ndb", "5A75E4BCACA18A2CB5672BDFD817D07307376CE7E2CF5A15A4EFEB85E472243F", "", "", false, 0, false),
			new("json-c.dll", "36031AE7CFF4E6C16811F380CD579CE0FCB7A33AD8FC46392222AC5900C5EA31", "", "", true, 34404, true),
			new("libbz2.dll", "5604E024EDAA084BD89CAB2FF30AA9A85C01E250311BBACDF71C4F45B294B77E", "1.0.6", "1.0.6", true, 34404, true),
			new("libclamav.dll", "3C88C26890F3AE5D65FC3843359FC8A1B08644E5C0DE2D1ADFE6C52EF405C429", "", "", true, 34404, true),
			new("libclammspack.dll", "13823C5414040F324C27C67764C6C8B2B9F8F50BD318B321B0691BD2E1EE86AA", "", "", true, 34404, true),
			new("libclamunrar.dll", "0AEA55D1EE92D592FABDFE98B01952A8A682DF02E659539E153CEA68A6D7BE8D", "", "", true, 34404, true),
			new("libclamunrar_iface.dll", "584FFAD96B16C9154FDACE679279514F96AEE4F910F81C35DB484DA3C1941CAA", "", "", true, 34404, true),
			new("libcrypto-3-x64.dll", "90131ADDE7254D6E05528D2D3DF616B7ACAEAACFA1E5F8C7D545DEA36B2CE6FF", "3.6.5", "3.6.5", true, 34404, true),
			new("libssl-3-x64.dll", "6853B4D0F34CCC32945048AB546D508689D9CAC61C025338A3C1BD2D9326DDBF", "3.6.5", "3.6.5", true, 34404, true),
			new("libxml2.dll", "9B06C87D3FA4A0BBAE4BCCC2C273F0BE3BEB1D722C6B653572E14458352E98DD", "2.15.0", "2.15.0", true, 34404, true),
			new("licenses/GPL-2.0.txt", "1B0CD5DF7215D8315CE982E15B2C31CE555B524B835FE9698D815BC421680A6C", "", "", false, 0, false),
			new("msvcp140.dll", "EB4F0F3108A2FD1B7D77E8FD899EC71A0E7387162192FA50CE18128B7EF7A62B", "14.44.35211.0", "14.44.35211.0", true, 34404, true),
			new("msvcp140_1.dll", "6C6717E8F0327DBE8258A43C3ABC99D7270A6F2E393A4D09BB4A43F04DD59730", "14.44.35211.0", "14.44.35211.0", true, 34404, true),
			new("msvcp140_2.dll", "C5AA3F5398EEECFE7ED55620133004CAFC3FDC07198A6A7BAD0785CAEF458669", "14.44.35211.0", "14.44.35211.0", true, 34404, true),
			new("msvcp140_atomic_wait.dll", "CFAF30B3719CF14A2285DB17C423C8E91179EAC90E70A30168A93CB253281A76", "14.44.35211.0", "14.44.35211.0", true, 34404, true),
			new("msvcp140_codecvt_ids.dll", "8FBD6ED161BE5FE857BF194DBD065AA4F16C99E78F4773E08B1B686DFA60C72B", "14.44.35211.0", "14.44.35211.0", true, 34404, true),
			new("nfapi.dll", "3F3BE60ED7230424577B74840315A628AC374DAD11A2427F492EC2901C6AFC2E", "1, 5, 2, 5", "1, 7, 2, 1", true, 34404, true),
			new("pcre2-8.dll", "EBF45F4CA28CDCA146F75A8D28B7B861ADCD4206A35784972D410B078F5469F4", "", "", true, 34404, true),
			new("ProtocolFilters.dll", "139D61FC2E962E4C5C2B53A84A3352ED9A141DDB07E9FACB954935F8A2825F77", "1, 3, 6, 5", "1, 3, 6, 5", true, 34404, true),
			new("pthreadVC3.dll", "3025548E7A81C54DE6FC441DD806FE945EEB695601F7CAB7A822BAE9BA0A7C42", "3, 0, 2, 0", "3, 0, 2, 0", true, 34404, true),
			new("SCANNER-CORE-SOURCE.txt", "E3254BAAAEA8A2F2460CDE35160152AA68062B53FFDF95B8DD0A356A47AAE952", "", "", false, 0, false),
			new("sqlite3.dll", "981FEF3A4EBE5A7D628D37019C32DAB43E802C4BA02E2DA255AA1B1B013CB5A7", "3.54.1", "3.54.1", true, 34404, true),
			new("THIRD-PARTY-NOTICES.txt", "8A7E95F13B4A6A9D1BB2F7E941C843705606079CA85BD522E9784B80AF1BA1D7", "", "", false, 0, false),
			new("vcruntime140.dll", "7667888BA781D9268375924600AFC1B6A4B5617492F0F3CD0F0B57FCB7F5159F", "14.44.35211.0", "14.44.35211.0", true, 34404, true),
			new("vcruntime140_1.dll", "92C9B5A25F147EB8E58755A3CE596120EF1EA379BE13ED136EAFAC1A75F941DB", "14.44.35211.0", "14.44.35211.0", true, 34404, true),
			new("wsdk-amsi-provider.dll", "1EA26F92D6C80B11CF3904A307F8D749E47111FC42473586BA385A39A97F1EAC", "2.6.1.0", "2.6.1.0", true, 34404, true),
			new("wsdk-antivirus.dll", "E336ACAABEB2E2D202B15E5731DA949C828197029D08C6001AD2507987DE0069", "2.6.1.0", "2.6.1.0", true, 34404, true),
			new("wsdk-driver.sys", "16DB4E7B338F80AC685AD9095D19138D6870FA9768A588BBCFD569D1F42BD23F", "1.2.3.0", "1.2.3.0", true, 34404, true),
			new("wsdk-web-driver.sys", "118617619E945B6D1F5DA11AC259D2C2A9FCCE29642486CD3D31DDB211B33614", "1.7.1.5", "6.2.9200.20557", true, 34404, true),
			new("zlib.dll", "5212066C93B1BDC63B78C316FB8367CB6160F03DA710C9BB1D3BC2EEC3DFB08F", "1.3.1", "1.3.1", true, 34404, true)
		};
	}
}
