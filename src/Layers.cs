/*
 * Holds the fixed layer names and two string converters that give property-grid editors a list of
 * standard values. LayerConverter offers the layers of PlanDocument.Current, or the fixed names
 * when there is no current document. SignCodeConverter offers the codes from SignLib.All as a
 * closed list.
 */
using System.ComponentModel;
using System.Linq;

namespace EvacPlan
{
    public static class LayerNames
    {
        public const string Underlay = "Подложка";
        public const string Walls = "Стены";
        public const string Openings = "Проёмы";
        public const string Stairs = "Лестницы";
        public const string Paths = "Пути эвакуации";
        public const string Signs = "Знаки";
        public const string Design = "Оформление";
        public const string Dims = "Размеры";
        public const string Draw = "Построения";
        /// <summary>
        /// This is the fallback list that LayerConverter returns when no document is current.
        /// </summary>
        public static readonly string[] All = { Underlay, Walls, Openings, Stairs, Paths, Signs, Design, Dims, Draw };
    }

    public class LayerConverter : StringConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext c) { return true; }
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext c)
        {
            PlanDocument d = PlanDocument.Current;
            // GetStandardValuesExclusive is not overridden, so the inherited default (false) still
            // lets the user type a layer name that is not in the list.
            return new StandardValuesCollection(d == null ? LayerNames.All : d.Layers.Select(l => l.Name).ToArray());
        }
    }
    public class SignCodeConverter : StringConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext c) { return true; }
        /// <summary>
        /// Exclusive: only codes present in SignLib.All are offered as valid values.
        /// </summary>
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext c) { return true; }
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext c)
        {
            return new StandardValuesCollection(SignLib.All.Select(s => s.Code).ToArray());
        }
    }
}
