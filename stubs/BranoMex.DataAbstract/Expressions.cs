// Stand-in for the Data Abstract framework: where-expressions, their XML form and their SQL (BranoMex.DataAbstract.Expressions).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using BranoMex.DataAbstract.Schema;

namespace BranoMex.DataAbstract.Expressions
{
    public enum WhereKind { Binary, Unary, Constant, Parameter, Field, Null, List, Macro, Between }

    public enum BinaryOperator
    {
        And, Or, Equal, NotEqual, Less, LessOrEqual, Greater, GreaterOrEqual, Like, In,
        Addition, Subtraction, Multiply, Division
    }

    public enum UnaryOperator { Not, Minus }

    /// <summary>
    /// A node of a where-clause. XML form: an element named by the node's kind (&lt;binary operator="Equal"&gt;,
    /// &lt;field name="X"/&gt;, &lt;constant type="Integer" value="1"/&gt;, ...) holding its operands as child elements.
    /// </summary>
    public abstract class WhereExpression
    {
        public abstract WhereKind Kind { get; }

        public XmlNode ToXmlNode()
        {
            var lDocument = new XmlDocument();
            lDocument.AppendChild(WriteXml(lDocument));
            return lDocument.DocumentElement;
        }

        public string ToXmlString()
        {
            return ToXmlNode().OuterXml;
        }

        public static WhereExpression FromXmlNode(XmlNode aNode)
        {
            var lDocument = aNode as XmlDocument;
            return ReadXml(lDocument != null ? lDocument.DocumentElement : aNode as XmlElement);
        }

        public static WhereExpression FromString(string aXml)
        {
            if (String.IsNullOrEmpty(aXml))
                return null;
            var lDocument = new XmlDocument();
            lDocument.LoadXml(aXml);
            return ReadXml(lDocument.DocumentElement);
        }

        /// <summary>Appends the node as SQL; constants become parameters @w0, @w1... whose values go to aConstants.</summary>
        internal abstract void ToSql(StringBuilder aSql, List<object> aConstants);

        internal abstract XmlElement WriteXml(XmlDocument aDocument);

        protected XmlElement NewElement(XmlDocument aDocument, IEnumerable<WhereExpression> aChildren)
        {
            XmlElement lElement = aDocument.CreateElement(Kind.ToString().ToLowerInvariant());
            foreach (WhereExpression lChild in aChildren)
                lElement.AppendChild(lChild.WriteXml(aDocument));
            return lElement;
        }

        static WhereExpression ReadXml(XmlElement aElement)
        {
            if (aElement == null)
                return null;
            var lChildren = aElement.ChildNodes.OfType<XmlElement>().Select(ReadXml).ToArray();
            Func<string, string> lAttribute = a => aElement.HasAttribute(a) ? aElement.GetAttribute(a) : null;
            switch ((WhereKind)Enum.Parse(typeof(WhereKind), aElement.LocalName, true))
            {
                case WhereKind.Binary:
                    return new BinaryExpression(lChildren[0], lChildren[1], (BinaryOperator)Enum.Parse(typeof(BinaryOperator), lAttribute("operator")));
                case WhereKind.Unary:
                    return new UnaryExpression(lChildren[0], (UnaryOperator)Enum.Parse(typeof(UnaryOperator), lAttribute("operator")));
                case WhereKind.Constant:
                    var lType = (DataType)Enum.Parse(typeof(DataType), lAttribute("type"));
                    return new ConstantExpression(ConstantExpression.FromText(lAttribute("value"), lType), lType);
                case WhereKind.Parameter:
                    return new ParameterExpression(lAttribute("name"), (DataType)Enum.Parse(typeof(DataType), lAttribute("type")), Int32.Parse(lAttribute("size"), CultureInfo.InvariantCulture));
                case WhereKind.Field:
                    return new FieldExpression(lAttribute("table"), lAttribute("name"));
                case WhereKind.Null:
                    return new NullExpression();
                case WhereKind.List:
                    return new ListExpression(lChildren);
                case WhereKind.Macro:
                    return new MacroExpression(lAttribute("name"), lChildren);
                default:
                    return new BetweenExpression(lChildren[0], lChildren[1], lChildren[2]);
            }
        }
    }

    public class BinaryExpression : WhereExpression
    {
        public BinaryExpression(WhereExpression aLeft, WhereExpression aRight, BinaryOperator aOperator)
        {
            Left = aLeft;
            Right = aRight;
            Operator = aOperator;
        }

        public WhereExpression Left { get; set; }
        public WhereExpression Right { get; set; }
        public BinaryOperator Operator { get; set; }
        public override WhereKind Kind { get { return WhereKind.Binary; } }

        internal override XmlElement WriteXml(XmlDocument aDocument)
        {
            XmlElement lElement = NewElement(aDocument, new[] { Left, Right });
            lElement.SetAttribute("operator", Operator.ToString());
            return lElement;
        }

        internal override void ToSql(StringBuilder aSql, List<object> aConstants)
        {
            aSql.Append('(');
            if ((Operator == BinaryOperator.Equal || Operator == BinaryOperator.NotEqual) && (Left is NullExpression || Right is NullExpression))
            {
                (Left is NullExpression ? Right : Left).ToSql(aSql, aConstants);
                aSql.Append(Operator == BinaryOperator.Equal ? " IS NULL)" : " IS NOT NULL)");
                return;
            }
            Left.ToSql(aSql, aConstants);
            switch (Operator)
            {
                case BinaryOperator.And: aSql.Append(" AND "); break;
                case BinaryOperator.Or: aSql.Append(" OR "); break;
                case BinaryOperator.Equal: aSql.Append(" = "); break;
                case BinaryOperator.NotEqual: aSql.Append(" <> "); break;
                case BinaryOperator.Less: aSql.Append(" < "); break;
                case BinaryOperator.LessOrEqual: aSql.Append(" <= "); break;
                case BinaryOperator.Greater: aSql.Append(" > "); break;
                case BinaryOperator.GreaterOrEqual: aSql.Append(" >= "); break;
                case BinaryOperator.Like: aSql.Append(" LIKE "); break;
                case BinaryOperator.In: aSql.Append(" IN "); break;
                // Firebird joins strings by ||
                case BinaryOperator.Addition: aSql.Append(new[] { Left, Right }.Any(a => a is ParameterExpression && FieldUtils.DataTypeToType(((ParameterExpression)a).Type) == typeof(string)) ? " || " : " + "); break;
                case BinaryOperator.Subtraction: aSql.Append(" - "); break;
                case BinaryOperator.Multiply: aSql.Append(" * "); break;
                case BinaryOperator.Division: aSql.Append(" / "); break;
            }
            Right.ToSql(aSql, aConstants);
            aSql.Append(')');
        }
    }

    public class UnaryExpression : WhereExpression
    {
        public UnaryExpression(WhereExpression aExpression, UnaryOperator aOperator)
        {
            Expression = aExpression;
            Operator = aOperator;
        }

        public WhereExpression Expression { get; set; }
        public UnaryOperator Operator { get; set; }
        public override WhereKind Kind { get { return WhereKind.Unary; } }

        internal override XmlElement WriteXml(XmlDocument aDocument)
        {
            XmlElement lElement = NewElement(aDocument, new[] { Expression });
            lElement.SetAttribute("operator", Operator.ToString());
            return lElement;
        }

        internal override void ToSql(StringBuilder aSql, List<object> aConstants)
        {
            aSql.Append(Operator == UnaryOperator.Not ? "(NOT " : "(-");
            Expression.ToSql(aSql, aConstants);
            aSql.Append(')');
        }
    }

    public class ParameterExpression : WhereExpression
    {
        public ParameterExpression(string aName, DataType aType, int aSize)
        {
            ParameterName = aName;
            Type = aType;
            Size = aSize;
        }

        public string ParameterName { get; set; }
        public DataType Type { get; set; }
        public int Size { get; set; }
        public override WhereKind Kind { get { return WhereKind.Parameter; } }

        internal override XmlElement WriteXml(XmlDocument aDocument)
        {
            XmlElement lElement = NewElement(aDocument, new WhereExpression[0]);
            lElement.SetAttribute("name", ParameterName);
            lElement.SetAttribute("type", Type.ToString());
            lElement.SetAttribute("size", Size.ToString(CultureInfo.InvariantCulture));
            return lElement;
        }

        internal override void ToSql(StringBuilder aSql, List<object> aConstants)
        {
            aSql.Append('@').Append(ParameterName);
        }
    }

    public class ConstantExpression : ParameterExpression
    {
        public ConstantExpression(object aValue)
            : this(aValue, FieldUtils.TypeToDataType(aValue == null ? typeof(string) : aValue.GetType(), false))
        {
        }

        public ConstantExpression(object aValue, DataType aType)
            : base(null, aType, 0)
        {
            Value = aValue;
        }

        public object Value { get; set; }
        public override WhereKind Kind { get { return WhereKind.Constant; } }

        internal static object FromText(string aText, DataType aType)
        {
            Type lType = FieldUtils.DataTypeToType(aType);
            if (aText == null)
                return null;
            if (lType == typeof(Guid))
                return new Guid(aText);
            if (lType == typeof(byte[]))
                return Convert.FromBase64String(aText);
            if (lType == typeof(DateTime))
                return DateTime.Parse(aText, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            return Convert.ChangeType(aText, lType, CultureInfo.InvariantCulture);
        }

        internal override XmlElement WriteXml(XmlDocument aDocument)
        {
            XmlElement lElement = NewElement(aDocument, new WhereExpression[0]);
            lElement.SetAttribute("type", Type.ToString());
            if (Value is DateTime)
                lElement.SetAttribute("value", ((DateTime)Value).ToString("o"));
            else if (Value is byte[])
                lElement.SetAttribute("value", Convert.ToBase64String((byte[])Value));
            else if (Value != null)
                lElement.SetAttribute("value", Convert.ToString(Value, CultureInfo.InvariantCulture));
            return lElement;
        }

        /// <summary>Appends the parameter cast to the constant's type, as Firebird cannot tell the type of a parameter in arithmetic.</summary>
        internal override void ToSql(StringBuilder aSql, List<object> aConstants)
        {
            string lType;
            switch (Type)
            {
                case DataType.DateTime: lType = "TIMESTAMP"; break;
                case DataType.Float: lType = "DOUBLE PRECISION"; break;
                case DataType.SingleFloat: lType = "FLOAT"; break;
                case DataType.Currency:
                case DataType.Decimal: lType = "DECIMAL(18, 4)"; break;
                case DataType.Byte:
                case DataType.SmallInt: lType = "SMALLINT"; break;
                case DataType.AutoInc:
                case DataType.Integer: lType = "INTEGER"; break;
                case DataType.LargeAutoInc:
                case DataType.LargeInt: lType = "BIGINT"; break;
                case DataType.Boolean: lType = "BOOLEAN"; break;
                case DataType.Blob:
                case DataType.Guid: lType = null; break;
                default: lType = "VARCHAR(" + Math.Max(1, Convert.ToString(Value, CultureInfo.InvariantCulture).Length) + ")"; break;
            }
            string lName = "@w" + aConstants.Count;
            aSql.Append(lType == null ? lName : "CAST(" + lName + " AS " + lType + ")");
            aConstants.Add(Value);
        }
    }

    public class NullExpression : WhereExpression
    {
        public override WhereKind Kind { get { return WhereKind.Null; } }

        internal override XmlElement WriteXml(XmlDocument aDocument)
        {
            return NewElement(aDocument, new WhereExpression[0]);
        }

        internal override void ToSql(StringBuilder aSql, List<object> aConstants)
        {
            aSql.Append("NULL");
        }
    }

    public class FieldExpression : WhereExpression
    {
        public FieldExpression(string aField)
            : this(null, aField)
        {
        }

        public FieldExpression(string aTable, string aField)
        {
            TableName = aTable;
            FieldName = aField;
        }

        public string TableName { get; set; }
        public string FieldName { get; set; }
        public override WhereKind Kind { get { return WhereKind.Field; } }

        internal override XmlElement WriteXml(XmlDocument aDocument)
        {
            XmlElement lElement = NewElement(aDocument, new WhereExpression[0]);
            if (TableName != null)
                lElement.SetAttribute("table", TableName);
            lElement.SetAttribute("name", FieldName);
            return lElement;
        }

        internal override void ToSql(StringBuilder aSql, List<object> aConstants)
        {
            if (!String.IsNullOrEmpty(TableName))
                aSql.Append(TableName).Append('.');
            aSql.Append(FieldName);
        }
    }

    public class ListExpression : WhereExpression
    {
        protected List<WhereExpression> fItems;

        public ListExpression(WhereExpression[] aItems)
        {
            fItems = new List<WhereExpression>(aItems ?? new WhereExpression[0]);
        }

        public override WhereKind Kind { get { return WhereKind.List; } }
        public int Count { get { return fItems.Count; } }

        public WhereExpression this[int aIndex]
        {
            get { return fItems[aIndex]; }
            set { fItems[aIndex] = value; }
        }

        public void Add(WhereExpression aItem)
        {
            fItems.Add(aItem);
        }

        public void Insert(int aIndex, WhereExpression aItem)
        {
            fItems.Insert(aIndex, aItem);
        }

        public void RemoveAt(int aIndex)
        {
            fItems.RemoveAt(aIndex);
        }

        internal override XmlElement WriteXml(XmlDocument aDocument)
        {
            return NewElement(aDocument, fItems);
        }

        internal override void ToSql(StringBuilder aSql, List<object> aConstants)
        {
            aSql.Append('(');
            for (int i = 0; i < fItems.Count; i++)
            {
                if (i > 0)
                    aSql.Append(", ");
                fItems[i].ToSql(aSql, aConstants);
            }
            aSql.Append(')');
        }
    }

    /// <summary>A call of a named SQL function on its arguments.</summary>
    public class MacroExpression : ListExpression
    {
        public MacroExpression(string aName, WhereExpression[] aArguments)
            : base(aArguments)
        {
            Name = aName;
        }

        public string Name { get; set; }
        public override WhereKind Kind { get { return WhereKind.Macro; } }

        internal override XmlElement WriteXml(XmlDocument aDocument)
        {
            XmlElement lElement = base.WriteXml(aDocument);
            lElement.SetAttribute("name", Name);
            return lElement;
        }

        internal override void ToSql(StringBuilder aSql, List<object> aConstants)
        {
            aSql.Append(Name);
            base.ToSql(aSql, aConstants);
        }
    }

    public class BetweenExpression : WhereExpression
    {
        public BetweenExpression(WhereExpression aExpression, WhereExpression aLower, WhereExpression aUpper)
        {
            Expression = aExpression;
            Lower = aLower;
            Upper = aUpper;
        }

        public WhereExpression Expression { get; set; }
        public WhereExpression Lower { get; set; }
        public WhereExpression Upper { get; set; }
        public override WhereKind Kind { get { return WhereKind.Between; } }

        internal override XmlElement WriteXml(XmlDocument aDocument)
        {
            return NewElement(aDocument, new[] { Expression, Lower, Upper });
        }

        internal override void ToSql(StringBuilder aSql, List<object> aConstants)
        {
            aSql.Append('(');
            Expression.ToSql(aSql, aConstants);
            aSql.Append(" BETWEEN ");
            Lower.ToSql(aSql, aConstants);
            aSql.Append(" AND ");
            Upper.ToSql(aSql, aConstants);
            aSql.Append(')');
        }
    }
}
