/*
 * Markup extension that turns an enum type into an ItemsSource list of anonymous Key/Value pairs,
 * in Enum.GetValues order. Key is the enum value; Value is the text of its DescriptionAttribute
 * or, without one, the member name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Markup;
using System.ComponentModel;

namespace Alnotor.MobileSMARTS.Desktop.ViewModels
{
    public class EnumToItemsSource : MarkupExtension
    {
        readonly Type _type;

        public EnumToItemsSource(Type type) {
            _type = type;
        }

        public override object ProvideValue(IServiceProvider serviceProvider) {
            var values = new List<object>();
            var enumValues = Enum.GetValues(_type);
            string descriptionStr;
            object[] attrs;
            foreach (var enumValue in enumValues) {
                descriptionStr = enumValue.ToString();
                attrs = enumValue.GetType().GetField(descriptionStr).GetCustomAttributes(typeof(DescriptionAttribute), false);
                // Only the first DescriptionAttribute found on a member is used.
                if (attrs.Any())
                    descriptionStr = (attrs.First() as DescriptionAttribute).Description;
                values.Add(new { Key = enumValue, Value = descriptionStr });
            }
            return values;
        }
    }
}
