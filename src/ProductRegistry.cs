using System;
using System.Collections.Generic;
using System.Linq;
using ElroLio.IIMClean;

internal static class ProductRegistry
{
	internal enum ProductMode {
		Standard = 0,
		Trial = 1
	}

	internal class ProductInfo
	{
		private string key = string.Empty;

		private string label = string.Empty;

		private int productId;

		private string category = string.Empty;

		private string source = string.Empty;

		private string version = string.Empty;

		private string edition = string.Empty;

		private string marker = string.Empty;

		private string description;

		private AppEnvironment.ResultFlags flags;

		internal string Key => key;

		internal string Label => label;

		internal int ProductId => productId;

		internal string Description
		{
			[System.Diagnostics.DebuggerNonUserCode]
			get
			{
				return description;
			}
			[System.Diagnostics.DebuggerNonUserCode]
			set
			{
				description = value;
			}
		}

		internal string Reserved => string.Empty;

		internal string Category => category;

		internal string Source => source;

		internal string Version => version;

		internal string Edition => edition;

		internal AppEnvironment.ResultFlags Flags
		{
			[System.Diagnostics.DebuggerNonUserCode]
			get
			{
				return flags;
			}
			[System.Diagnostics.DebuggerNonUserCode]
			private set
			{
				flags = value;
			}
		}

		internal string Marker => marker;
		internal string Tag => Marker;
		internal string Name => Label;
		internal int Code => ProductId;

		public override string ToString()
		{
			if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(Label))
			{
				return key + StringTable.Lookup(19525) + Label;
			}
			return base.ToString();
		}

		internal ProductInfo(string key, string label, string category, string source, int productId, string version, string edition, AppEnvironment.ResultFlags flags, string marker)
		{
			this.key = key;
			this.label = label;
			this.category = category;
			this.source = source;
			this.productId = productId;
			this.version = version;
			this.edition = edition;
			Flags = flags;
			this.marker = marker;
			Description = ProductRegistry.ResolveLabel(this.key);
		}

		internal ProductInfo(string name)
		{
			string text = (!string.IsNullOrEmpty(name)) ? name : StringTable.Lookup(19483);
			key = text;
			label = text;
			productId = ConstantProvider.Next(1);
			Description = category = string.Empty;
			marker = StringTable.Lookup(19950);
		}
	}

	private const string DebugLogPattern = "Debug*_*_*_*.txt";

	internal static string[] Aliases;

	internal static string[] Codes;

	internal static readonly string[] Keys;

	internal static ProductInfo[] Products;

	internal static ProductInfo[] ActiveProducts;

	static ProductRegistry()
	{
		string[] aliases = new string[ConstantProvider.Next(3)];
		aliases[ConstantProvider.Next(1)] = StringTable.Lookup(19454);
		Aliases = aliases;

		string[] keys = new string[ConstantProvider.Next(3)];
		keys[ConstantProvider.Next(1)] = StringTable.Lookup(19395);
		Keys = keys;

		string[] codes = new string[ConstantProvider.Next(3)];
		codes[ConstantProvider.Next(1)] = StringTable.Lookup(19365);
		Codes = codes;

		ProductInfo[] products = new ProductInfo[ConstantProvider.Next(3)];
		products[ConstantProvider.Next(1)] = new ProductInfo(Keys[ConstantProvider.Next(1)], Aliases[ConstantProvider.Next(1)], StringTable.Lookup(19387), StringTable.Lookup(19354), ConstantProvider.Next(121), StringTable.Lookup(19575), StringTable.Lookup(19543), (AppEnvironment.ResultFlags)(uint)ConstantProvider.Next(3), StringTable.Lookup(19462));
		Products = products;

		ActiveProducts = Products;
	}

	internal static bool FilterByIds(object ids)
	{
		if (ids is List<uint>)
		{
			List<ProductInfo> matches = new List<ProductInfo>();
			List<ProductInfo> allProducts = new List<ProductInfo>(Products);
			uint[] requestedIds = ((List<uint>)ids).ToArray();
			foreach (ProductInfo product in allProducts)
			{
				for (int i = ConstantProvider.Next(1); i < requestedIds.Count(); i += ConstantProvider.Next(3))
				{
					if (requestedIds[i] == product.ProductId)
					{
						matches.Add(product);
						break;
					}
				}
			}
			ActiveProducts = matches.ToArray();
			if (matches.Count() == requestedIds.Count())
			{
				return true;
			}
			ActiveProducts = new ProductInfo[ConstantProvider.Next(1)];
			return ConstantProvider.Next(1) != 0;
		}
		ActiveProducts = new ProductInfo[ConstantProvider.Next(1)];
		return ConstantProvider.Next(1) != 0;
	}

	internal static int IndexOfName(string name)
	{
		if (!string.IsNullOrEmpty(name))
		{
			ProductInfo[] products = ActiveProducts;
			for (int i = ConstantProvider.Next(1); i < products.Length; i += ConstantProvider.Next(3))
			{
				ProductInfo product = products[i];
				if (name.Equals(product.Label, StringComparison.InvariantCultureIgnoreCase))
				{
					for (int j = ConstantProvider.Next(1); j < Keys.Length; j += ConstantProvider.Next(3))
					{
						if (product.Key.Equals(Keys[j]))
						{
							return j;
						}
					}
				}
			}
			return ConstantProvider.Next(120);
		}
		return -1;
	}

	internal static ProductInfo FindProductById(int id)
	{
		ProductInfo[] products = ActiveProducts;
		for (int i = ConstantProvider.Next(1); i < products.Length; i += ConstantProvider.Next(3))
		{
			ProductInfo product = products[i];
			if (id != product.ProductId)
			{
				continue;
			}
			for (int j = ConstantProvider.Next(1); j < Keys.Length; j += ConstantProvider.Next(3))
			{
				if (product.Key.Equals(Keys[j]))
				{
					return product;
				}
			}
		}
		return null;
	}

	internal static ProductInfo FindProduct(DT_Product product)
	{
		return FindProductById((int)product);
	}

	internal static string ResolveLabel(string key)
	{
		if (key == StringTable.Lookup(19020))
		{
			return StringTable.Lookup(18958);
		}
		return string.Empty;
	}

	internal static ProductInfo FindOrCreateProduct(string name)
	{
		ProductInfo[] products = ActiveProducts;
		for (int i = ConstantProvider.Next(1); i < products.Length; i += ConstantProvider.Next(3))
		{
			ProductInfo product = products[i];
			if (name.Equals(product.Label, StringComparison.InvariantCultureIgnoreCase))
			{
				return product;
			}
		}
		return new ProductInfo(name);
	}
}
