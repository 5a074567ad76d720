internal class ProductCatalog {
	internal static string[] PrimaryNames;

	internal static string[] SecondaryNames;

	internal static string[] TertiaryNames;

	internal const string IcanCode = "ICAN";

	internal const string JpwmCode = "JPWM";

	internal const string JvpwCode = "JVPW";

	internal const string KwpfCode = "KWPF";

	internal const string KwpsCode = "KWPS";

	internal const string I914Code = "I914";

	internal const string AutoCode = "AUTO";

	internal static readonly string[] CatalogNames;

	public ProductCatalog () {
	}

	static ProductCatalog () {
		string[] primary = new string[ConstantProvider.Next (21)];
		primary[ConstantProvider.Next (1)] = StringTable.Lookup (18863);
		primary[ConstantProvider.Next (3)] = StringTable.Lookup (18852);
		primary[ConstantProvider.Next (6)] = StringTable.Lookup (18877);
		primary[ConstantProvider.Next (7)] = StringTable.Lookup (18870);
		primary[ConstantProvider.Next (8)] = StringTable.Lookup (18867);
		primary[ConstantProvider.Next (9)] = StringTable.Lookup (18828);
		primary[ConstantProvider.Next (5)] = StringTable.Lookup (18821);
		PrimaryNames = primary;

		string[] secondary = new string[ConstantProvider.Next (5)];
		secondary[ConstantProvider.Next (1)] = StringTable.Lookup (18863);
		secondary[ConstantProvider.Next (3)] = StringTable.Lookup (18852);
		secondary[ConstantProvider.Next (6)] = StringTable.Lookup (18835);
		secondary[ConstantProvider.Next (7)] = StringTable.Lookup (18867);
		secondary[ConstantProvider.Next (8)] = StringTable.Lookup (18828);
		secondary[ConstantProvider.Next (9)] = StringTable.Lookup (18821);
		SecondaryNames = secondary;

		string[] catalog = new string[ConstantProvider.Next (27)];
		catalog[ConstantProvider.Next (1)] = StringTable.Lookup (18814);
		catalog[ConstantProvider.Next (3)] = StringTable.Lookup (18757);
		catalog[ConstantProvider.Next (6)] = StringTable.Lookup (18746);
		catalog[ConstantProvider.Next (7)] = StringTable.Lookup (18692);
		catalog[ConstantProvider.Next (8)] = StringTable.Lookup (19180);
		catalog[ConstantProvider.Next (9)] = StringTable.Lookup (19192);
		catalog[ConstantProvider.Next (5)] = StringTable.Lookup (19192);
		catalog[ConstantProvider.Next (21)] = StringTable.Lookup (19141);
		catalog[ConstantProvider.Next (22)] = StringTable.Lookup (19155);
		catalog[ConstantProvider.Next (32)] = StringTable.Lookup (19132);
		catalog[ConstantProvider.Next (20)] = StringTable.Lookup (19086);
		catalog[ConstantProvider.Next (48)] = StringTable.Lookup (19098);
		catalog[ConstantProvider.Next (35)] = StringTable.Lookup (19003);
		catalog[ConstantProvider.Next (34)] = StringTable.Lookup (18975);
		catalog[ConstantProvider.Next (23)] = StringTable.Lookup (19435);
		catalog[ConstantProvider.Next (17)] = StringTable.Lookup (19335);
		catalog[ConstantProvider.Next (18)] = StringTable.Lookup (19320);
		catalog[ConstantProvider.Next (26)] = StringTable.Lookup (19292);
		catalog[ConstantProvider.Next (66)] = StringTable.Lookup (19977);
		catalog[ConstantProvider.Next (118)] = StringTable.Lookup (19996);
		catalog[ConstantProvider.Next (63)] = StringTable.Lookup (19987);
		catalog[ConstantProvider.Next (47)] = StringTable.Lookup (20454);
		catalog[ConstantProvider.Next (29)] = StringTable.Lookup (20429);
		catalog[ConstantProvider.Next (28)] = StringTable.Lookup (20416);
		catalog[ConstantProvider.Next (45)] = StringTable.Lookup (20695);
		catalog[ConstantProvider.Next (44)] = StringTable.Lookup (20665);
		catalog[ConstantProvider.Next (30)] = StringTable.Lookup (20620);
		catalog[ConstantProvider.Next (46)] = StringTable.Lookup (20542);
		catalog[ConstantProvider.Next (33)] = StringTable.Lookup (20982);
		catalog[ConstantProvider.Next (25)] = StringTable.Lookup (20941);
		catalog[ConstantProvider.Next (24)] = StringTable.Lookup (20941);
		catalog[ConstantProvider.Next (119)] = StringTable.Lookup (20928);
		CatalogNames = catalog;

		string[] tertiary = new string[ConstantProvider.Next (5)];
		tertiary[ConstantProvider.Next (1)] = StringTable.Lookup (18828);
		tertiary[ConstantProvider.Next (3)] = StringTable.Lookup (18821);
		tertiary[ConstantProvider.Next (6)] = StringTable.Lookup (18863);
		tertiary[ConstantProvider.Next (7)] = StringTable.Lookup (18852);
		tertiary[ConstantProvider.Next (8)] = StringTable.Lookup (20951);
		tertiary[ConstantProvider.Next (9)] = StringTable.Lookup (18867);
		TertiaryNames = tertiary;
	}
}
