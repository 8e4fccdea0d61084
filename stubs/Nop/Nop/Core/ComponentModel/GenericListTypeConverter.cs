// Stand-in for nopCommerce: written from how the plug-in calls it.
using System.ComponentModel;
using System.Globalization;

namespace Nop.Core.ComponentModel;

/// <summary>Stores a list setting as its items joined by commas.</summary>
public class GenericListTypeConverter<T> : TypeConverter
{
    private readonly TypeConverter _itemConverter = TypeDescriptor.GetConverter(typeof(T));

    public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) =>
        sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

    public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
    {
        if (value is not string text)
            return base.ConvertFrom(context, culture, value);

        return text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(item => (T)_itemConverter.ConvertFromInvariantString(item)).ToList();
    }

    public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
    {
        if (destinationType != typeof(string))
            return base.ConvertTo(context, culture, value, destinationType);

        return value is IEnumerable<T> items ? string.Join(",", items.Select(item => _itemConverter.ConvertToInvariantString(item))) : string.Empty;
    }
}
