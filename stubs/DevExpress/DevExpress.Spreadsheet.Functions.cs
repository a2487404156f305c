// Stand-in for DevExpress.Spreadsheet.Functions (not served by any registry): custom worksheet functions as AllevikReportDesigner declares them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DevExpress.Spreadsheet;

namespace DevExpress.Spreadsheet.Functions
{
    public enum ParameterType { Value, Reference, Array, Any }
    [Flags] public enum ParameterAttributes { Required = 0, Optional = 1, OptionalUnlimited = 2 }
    public class ParameterInfo
    {
        public ParameterInfo(ParameterType type, ParameterAttributes attributes) { Type = type; Attributes = attributes; }
        public ParameterType Type { get; }
        public ParameterAttributes Attributes { get; }
    }

    public class EvaluationContext { }

    /// <summary>A function argument or result: empty, number, text, boolean, error or a range.</summary>
    public class ParameterValue
    {
        object value; string error; CellRange range;
        /// <summary>
        /// Only #VALUE! exists here; DevExpress also offers the other error values.
        /// </summary>
        public static readonly ParameterValue ErrorInvalidValueInFunction = new ParameterValue { error = "#VALUE!" };
        internal static ParameterValue FromRange(CellRange range) { return new ParameterValue { range = range }; }
        public bool IsEmpty { get { return value == null && error == null && range == null; } }
        public bool IsError { get { return error != null; } }
        public bool IsRange { get { return range != null; } }
        public CellRange RangeValue { get { return range; } }
        public bool IsNumeric { get { return value is double; } }
        public double NumericValue { get { return value is double ? (double)value : 0; } }
        public bool IsText { get { return value is string; } }
        public string TextValue { get { return value as string; } }
        public bool IsBoolean { get { return value is bool; } }
        public bool BooleanValue { get { return value is bool && (bool)value; } }
        public static implicit operator ParameterValue(double number) { return new ParameterValue { value = number }; }
        public static implicit operator ParameterValue(string text) { return new ParameterValue { value = text }; }
        public static implicit operator ParameterValue(bool flag) { return new ParameterValue { value = flag }; }
        public static implicit operator ParameterValue(DateTime date) { return new ParameterValue { value = date.ToOADate() }; }
        public override string ToString() { return error ?? Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""; }
    }

    public interface ICustomFunction
    {
        string Name { get; }
        ParameterInfo[] Parameters { get; }
        ParameterType ReturnType { get; }
        bool Volatile { get; }
        string GetName(CultureInfo culture);
        ParameterValue Evaluate(IList<ParameterValue> parameters, EvaluationContext context);
    }

    /// <summary>Functions by name, case-insensitively; a second function of one name is refused.</summary>
    public class CustomFunctionCollection : List<ICustomFunction>
    {
        public bool Contains(string name) { return this.Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)); }
        public new void Add(ICustomFunction function)
        {
            if (function == null || string.IsNullOrWhiteSpace(function.Name)) throw new ArgumentException("A custom function needs a name.");
            if (Contains(function.Name)) throw new InvalidOperationException("A function named " + function.Name + " already exists.");
            base.Add(function);
        }
    }

    public class CustomFunctionArgumentDescription
    {
        public CustomFunctionArgumentDescription(string name, string description, string type) { Name = name; Description = description; Type = type; }
        public string Name { get; }
        public string Description { get; }
        public string Type { get; }
    }
    public class CustomFunctionArgumentsDescriptionsCollection : List<CustomFunctionArgumentDescription> { }

    public interface ICustomFunctionDescriptionsRegisterService
    {
        void RegisterFunctionDescriptions(string functionName, string description, CustomFunctionArgumentsDescriptionsCollection argumentsDescriptions);
    }
}
