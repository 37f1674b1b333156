// Stand-in replacement for the job runtime: the variants that a compiled job keeps its values in.
using System.Collections.Generic;
using System.Globalization;

namespace WinAutomation.Shared.Runtime.Variants
{
	public abstract class Variant
	{
		public static Variant CreateVariant(Variant variant)
		{
			return (Variant) variant.MemberwiseClone();
		}

		public virtual Variant GetProperty(string propertyName)
		{
			throw new KeyNotFoundException(GetType().Name + " has no property " + propertyName);
		}

		public virtual Variant this[Variant index]
		{
			get { throw new KeyNotFoundException(GetType().Name + " has no items"); }
		}
	}

	public class TextVariant : Variant
	{
		readonly string _text;

		public TextVariant() : this(string.Empty)
		{
		}

		public TextVariant(string text)
		{
			_text = text;
		}

		public override string ToString()
		{
			return _text;
		}
	}

	public class NumericVariant : Variant
	{
		public readonly decimal Number;

		public NumericVariant(decimal number)
		{
			Number = number;
		}

		public override string ToString()
		{
			return Number.ToString(CultureInfo.InvariantCulture);
		}
	}

	public class ListVariant : Variant
	{
		readonly List<Variant> _items;

		public ListVariant(List<Variant> items)
		{
			_items = items;
		}

		public override Variant GetProperty(string propertyName)
		{
			return propertyName == "Count" ? new NumericVariant(_items.Count) : base.GetProperty(propertyName);
		}

		public override Variant this[Variant index]
		{
			get { return _items[(int) ((NumericVariant) index).Number]; }
		}
	}
}
