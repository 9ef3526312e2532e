// Stand-in for the modelling framework's ViewModel runtime (not available here): the classes and
// columns of a ViewModel as read from its definition (see ViewModelDefinitions.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.UmlRt;

namespace Eco.ViewModel.Runtime
{
    /// <summary>A class of a ViewModel: the root, or the nested class of a column.</summary>
    public class ViewModelClass
    {
        internal ViewModelClass(ViewModel viewModel, string name, IClassifier iclass, ViewModelColumn rootColumn)
        {
            ViewModel = viewModel;
            Name = name;
            IClass = iclass;
            RootColumn = rootColumn;
            Columns = new List<ViewModelColumn>();
        }

        public string Name { get; }
        public ViewModel ViewModel { get; }
        public IClassifier IClass { get; }
        /// <summary>The column of the owning class this class is nested in; null for the root.</summary>
        public ViewModelColumn RootColumn { get; }
        public List<ViewModelColumn> Columns { get; }
        public bool UsedForSeekerColumns { get; set; }
        /// <summary>Set by a UI that knows which element of this class is current.</summary>
        public Func<ViewModelClass, IElement> FunctionToFindCurrent { get; set; }

        public string NameOfCurrentVariable_Ocl() { return "vCurrent_" + Name; }

        /// <summary>The type the elements of this class have (the declared class, else the type of the root column's expression).</summary>
        public IClassifier GetDerivedType(IEcoServiceProvider serviceProvider)
        {
            if (IClass != null) return IClass;
            if (RootColumn == null) return null;
            try
            {
                IClassifier t = ViewModel.ExpressionType(RootColumn.ViewModelClass, RootColumn.Expression);
                return t is ICollectionType ct ? ct.ElementType : t;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public override string ToString() { return Name; }
    }

    /// <summary>A column of a ViewModel class: a value, a nested class, a pick list or an action.</summary>
    public class ViewModelColumn
    {
        private IClassifier resultType;
        private bool resultTypeKnown;

        internal ViewModelColumn(ViewModelClass owner, string name, string expression)
        {
            ViewModelClass = owner;
            OwningDisplayClass = owner;
            Name = name;
            Expression = expression ?? "";
            SpawnedArtifacts = new Dictionary<string, object>();
            TaggedValues = new ColumnTaggedValues();
            XPos = 0;
            ColSpan = 1;
            RowSpan = 1;
            ColSpanWhenInGrid = 1;
            PresentationString = name;
        }

        internal ViewModelColumn(ViewModelClass owner, XElement e, int autoY)
            : this(owner, e.Attr("Name") ?? "", e.Attr("Expression"))
        {
            IsAction = ReadBool(e, "Action");
            isSeek = ReadBool(e, "Seek");
            IsStatic = ReadBool(e, "Static");
            PresentationString = e.Attr("Presentation") ?? Name;
            StyleRef = e.Attr("Style") ?? "";
            ReadOnlyExpression = e.Attr("ReadOnlyExpression") ?? "";
            VisibleExpression = e.Attr("VisibleExpression") ?? "";
            ExpressionForEnable = e.Attr("EnableExpression") ?? (IsAction ? "true" : "");
            EnableExpressionOverrideFromAbstractAction = e.Attr("EnableExpressionOverride") ?? "";
            bool placedByDefault = autoY >= 0;
            XPos = ViewModel.ReadInt(e, "X", placedByDefault ? 1 : 0);
            YPos = ViewModel.ReadInt(e, "Y", placedByDefault ? autoY : 0);
            ColSpan = ViewModel.ReadInt(e, "ColSpan", 1);
            RowSpan = ViewModel.ReadInt(e, "RowSpan", 1);
            ColSpanWhenInGrid = ViewModel.ReadInt(e, "GridColSpan", 1);
            PresentationStringColSpan = ViewModel.ReadInt(e, "PresentationColSpan", 1);
            NullRowMode mode;
            if (Enum.TryParse(e.Attr("NullRowMode") ?? "", out mode)) NullRowMode = mode;
            foreach (var t in e.Kids("Tag"))
                TaggedValues.Add(t.Attr("Name"), t.Attr("Value"));
            if (IsAction && !string.IsNullOrEmpty(e.Attr("ViewModel")))
                BringUpAction = new Eco.Actions.Runtime.ContextActionRuntime(e);
        }

        /// <summary>For an action column that names a ViewModel (ViewModel, RootExpression): the action that brings it up.</summary>
        public Eco.Actions.Runtime.AbstractActionRuntime BringUpAction { get; }

        private readonly bool isSeek;

        public string Name { get; }
        public string Expression { get; set; }
        public ViewModelClass ViewModelClass { get; }
        public ViewModelClass OwningDisplayClass { get; set; }
        public ViewModel ViewModel => ViewModelClass.ViewModel;
        /// <summary>The nested class of the column (a single or multi link), or null.</summary>
        public ViewModelClass DetailAssociation { get; internal set; }
        /// <summary>For a column with a pick list: the column giving the list.</summary>
        public ViewModelColumn ColumnForPickList { get; internal set; }
        public bool ColumnUsedForPickList { get; internal set; }
        /// <summary>For a pick-list column: the column it offers values for.</summary>
        public ViewModelColumn PickListForColumn { get; internal set; }
        public bool IsAction { get; internal set; }
        public bool IsStatic { get; internal set; }
        public string PresentationString { get; set; }
        public int PresentationStringColSpan { get; set; } = 1;
        public string StyleRef { get; set; } = "";
        public int XPos { get; set; }
        public int YPos { get; set; }
        public int ColSpan { get; set; }
        public int RowSpan { get; set; }
        public int ColSpanWhenInGrid { get; set; }
        public string ReadOnlyExpression { get; set; } = "";
        public string VisibleExpression { get; set; } = "";
        public string ExpressionForEnable { get; set; } = "";
        public string EnableExpressionOverrideFromAbstractAction { get; set; } = "";
        public NullRowMode NullRowMode { get; set; } = NullRowMode.NoNullRow;
        public ColumnTaggedValues TaggedValues { get; }
        /// <summary>What a UI made for the column ("control", "label", "grid", "combobox", ...).</summary>
        public Dictionary<string, object> SpawnedArtifacts { get; }

        public bool IsSeekAction() { return IsAction && isSeek; }

        public string NameOfReadOnlyColumnInRootHandle() { return ViewModelClass.Name + "_" + Name + "_ReadOnly"; }
        public string NameOfVisibleColumnInRootHandle() { return ViewModelClass.Name + "_" + Name + "_Visible"; }
        public string NameOfEnabledColumnInRootHandle() { return ViewModelClass.Name + "_" + Name + "_Enabled"; }

        /// <summary>The type of the expression's result (null when unknown).</summary>
        public IClassifier ExpressionResultType
        {
            get
            {
                if (!resultTypeKnown)
                {
                    resultTypeKnown = true;
                    try
                    {
                        if (ModelInfo is IStructuralFeature f)
                            resultType = f.Type;
                        else if (!IsAction && !IsStatic && !IsVariableReference())
                            resultType = ViewModel.ExpressionType(ViewModelClass, Expression);
                        else if (IsVariableReference())
                            resultType = ViewModel.OclVariables(true).OclVariableCollection
                                .FirstOrDefault(v => v.VariableName == Expression)?.ElementHandle.StaticUmlType;
                    }
                    catch (Exception)
                    {
                        resultType = null;
                    }
                }
                return resultType;
            }
        }

        /// <summary>True when the result cannot be written back (derived, computed or an action).</summary>
        public bool ExpressionResultIsImmutable
        {
            get
            {
                if (IsAction || IsStatic) return true;
                if (IsVariableReference()) return false;
                var f = ModelInfo as IStructuralFeature;
                return f == null || f.IsDerived;
            }
        }

        /// <summary>The attribute or link of the root class when the expression is "self.Member".</summary>
        public object ModelInfo
        {
            get
            {
                var m = Regex.Match(Expression ?? "", @"^\s*self\.(\w+)\s*$");
                if (!m.Success) return null;
                var cls = ViewModelClass.IClass as IClass;
                return cls?.AllStructuralFeatures.GetItemByName(m.Groups[1].Value);
            }
        }

        public Type GetNonNullableResultType()
        {
            Type t = ExpressionResultType?.ObjectType;
            if (t == null) return typeof(string);
            return Nullable.GetUnderlyingType(t) ?? t;
        }

        public bool IsNumericType()
        {
            Type t = GetNonNullableResultType();
            return t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte)
                || t == typeof(double) || t == typeof(float) || t == typeof(decimal);
        }

        internal bool IsVariableReference()
        {
            string e = (Expression ?? "").Trim();
            return e.Length > 0 && Regex.IsMatch(e, @"^\w+$") && ViewModel.GetIExternalVariableList()[e] != null;
        }

        private static bool ReadBool(XElement e, string attribute)
        {
            bool b;
            return bool.TryParse(e.Attr(attribute) ?? "", out b) && b;
        }

        public override string ToString() { return ViewModelClass.Name + "." + Name; }
    }
}
