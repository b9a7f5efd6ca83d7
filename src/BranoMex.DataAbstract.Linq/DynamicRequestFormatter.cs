/*
 * Turns a translated LINQ query tree into a dynamic table request. Format walks the tree, and the
 * visitor methods fill shared fields that Format then copies into the TableRequestInfoV5.
 * VisitSelect drives the walk: it collects the selected field names, hands the FROM node to
 * VisitSource for the table name, keeps the query's parameters and then visits the WHERE tree. The
 * filter is rebuilt bottom-up: each visit leaves its translated node in fValue, and a parent reads
 * fValue after each child before combining them. Joins, conditionals, grouping, ordering, computed
 * select columns, type-changing casts and unlisted operators end in a LinqException.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using BranoMex.DataAbstract.Expressions;
using BranoMex.DataAbstract.Schema;
using BranoMex.DataAbstract.Server;

namespace BranoMex.DataAbstract.Linq
{
    internal class DynamicRequestFormatter : ExpressionVisitor
    {
        /// <summary>
        /// Parameters of the first select that carried any; once set, a later select does not
        /// replace them.
        /// </summary>
        private DataParameter[] fParameters;
        /// <summary>
        /// Result slot for the walk: each visit of a constant, column, named value or operator
        /// stores its translated node here, and a parent reads it right after visiting a child. It
        /// is null after the walk when the query had no WHERE.
        /// </summary>
        private WhereExpression fValue;
        /// <summary>
        /// Table name set by VisitSource from the FROM node and returned by Format.
        /// </summary>
        private string fTableName;
        /// <summary>
        /// Field names in the order of the select's columns, rebuilt on each Format call.
        /// </summary>
        private List<string> fFieldNames;
        private ColumnSorting fSort;

        public DynamicRequestFormatter()
        {
        }
        /// <summary>
        /// Visits the whole tree once, then copies the collected state into the request and returns
        /// the table name found in the FROM. Only fFieldNames and fSort are reset here; the other
        /// fields are set as the walk reaches them.
        /// </summary>
        public string Format(Expression val, TableRequestInfoV5 Rq)
        {
            fFieldNames = new List<string>();
            fSort = null;
            this.Visit(val);
            // Copies the list into an array sized to its count, so a select with no columns gives
            // an empty array rather than null.
            Rq.DynamicSelectFieldNames = new string[fFieldNames.Count];
            for (var i = 0; i <= fFieldNames.Count - 1; i++) 
                Rq.DynamicSelectFieldNames[i] = fFieldNames[i];

            Rq.Sorting = fSort;

            // VisitSelect clears fValue before visiting WHERE, so a query without a filter leaves
            // the request's WhereClause as it was.
            if (fValue != null)
                Rq.WhereClause = fValue.ToXmlNode();
            
            Rq.Parameters = fParameters;
            Rq.MaxRecords = -1;
            return fTableName;
        }

        /// <summary>
        /// Only Contains is translated, into a LIKE with the argument wrapped in percent signs; any
        /// other method throws. The receiver is visited first and its node saved before visiting
        /// the argument overwrites fValue. For Name.Contains("ab") the result is Name LIKE ('%' +
        /// 'ab') + '%'.
        /// </summary>
        public override Expression VisitMethodCall(MethodCallExpression val)
        {
            if (val.Method.Name == "Contains")
            {
                this.Visit(val.Object);
                var lLeft = fValue;
                this.Visit(val.Arguments[0]);
                // One wildcard constant node is used on both sides of the concatenation.
                var lWildcard = new BranoMex.DataAbstract.Expressions.ConstantExpression("%", BranoMex.DataAbstract.Schema.DataType.WideString);
                var lRight = new BranoMex.DataAbstract.Expressions.BinaryExpression(new BranoMex.DataAbstract.Expressions.BinaryExpression(lWildcard, fValue, 
                    BranoMex.DataAbstract.Expressions.BinaryOperator.Addition), lWildcard, BranoMex.DataAbstract.Expressions.BinaryOperator.Addition);
                fValue = new BranoMex.DataAbstract.Expressions.BinaryExpression(lLeft, lRight, 
                    BranoMex.DataAbstract.Expressions.BinaryOperator.Like);
                return null;
            }
            throw new LinqException("The method '" + val.Method.Name + "' is not supported");
        }

        /// <summary>
        /// Translates the operand first, then wraps fValue in a minus or not node. Conversions add
        /// no node: they pass only when the operand and target types match after
        /// Utilities.GetNonNullable, leaving the operand's translation in fValue. Any other
        /// conversion or unary kind throws.
        /// </summary>
        public override Expression VisitUnary(System.Linq.Expressions.UnaryExpression val)
        {
            this.Visit(val.Operand);
            switch (val.NodeType)
            {
                case ExpressionType.Negate:
                case ExpressionType.NegateChecked:
                    fValue = new BranoMex.DataAbstract.Expressions.UnaryExpression(fValue, 
                        BranoMex.DataAbstract.Expressions.UnaryOperator.Minus);
                    break;
                case ExpressionType.Not:
                    fValue = new BranoMex.DataAbstract.Expressions.UnaryExpression(fValue, 
                        BranoMex.DataAbstract.Expressions.UnaryOperator.Not);
                    break;
                case ExpressionType.Convert:
                case ExpressionType.ConvertChecked:
                    if (Utilities.GetNonNullable(val.Operand.Type) != Utilities.GetNonNullable(val.Type))
                        throw new LinqException(@"casts not supported");
                    break;
                default:
                    throw new LinqException(val.NodeType + @" not supported as an unary operator");
            }

            return val;
        }

        /// <summary>
        /// Post-order: the left side is visited and its node saved before the right side replaces
        /// fValue, then both are joined with the matching operator. Logical and bitwise and/or
        /// share one operator, as do checked and unchecked arithmetic. For Age + 1 &gt; 5 the outer
        /// visit first builds Addition(Age, 1) from its left child, then 5, then
        /// Greater(Addition(Age, 1), 5). Node kinds not listed, such as Modulo or Coalesce, throw.
        /// </summary>
        public override Expression VisitBinary(System.Linq.Expressions.BinaryExpression val)
        {
            this.Visit(val.Left);
            var lLeft = fValue;
            this.Visit(val.Right);
            var lRight = fValue;
            switch (val.NodeType)
            {
                case ExpressionType.And:
                case ExpressionType.AndAlso:
                    fValue = new BranoMex.DataAbstract.Expressions.BinaryExpression(lLeft, lRight, 
                        BranoMex.DataAbstract.Expressions.BinaryOperator.And);
                    break;
                case ExpressionType.Divide:
                    fValue = new BranoMex.DataAbstract.Expressions.BinaryExpression(lLeft, lRight, 
                        BranoMex.DataAbstract.Expressions.BinaryOperator.Division);
                    break;
                case ExpressionType.Equal:
                    fValue = new BranoMex.DataAbstract.Expressions.BinaryExpression(lLeft, lRight, 
                        BranoMex.DataAbstract.Expressions.BinaryOperator.Equal);
                    break;
                case ExpressionType.GreaterThan:
                    fValue = new BranoMex.DataAbstract.Expressions.BinaryExpression(lLeft, lRight, 
                        BranoMex.DataAbstract.Expressions.BinaryOperator.Greater);
                    break;
                case ExpressionType.GreaterThanOrEqual:
                    fValue = new BranoMex.DataAbstract.Expressions.BinaryExpression(lLeft, lRight, 
                        BranoMex.DataAbstract.Expressions.BinaryOperator.GreaterOrEqual);
                    break;
                case ExpressionType.LessThan:
                    fValue = new BranoMex.DataAbstract.Expressions.BinaryExpression(lLeft, lRight, 
                        BranoMex.DataAbstract.Expressions.BinaryOperator.Less);
                    break;
                case ExpressionType.LessThanOrEqual:
                    fValue = new BranoMex.DataAbstract.Expressions.BinaryExpression(lLeft, lRight, 
                        BranoMex.DataAbstract.Expressions.BinaryOperator.LessOrEqual);
                    break;
                case ExpressionType.Multiply:
                case ExpressionType.MultiplyChecked:
                    fValue = new BranoMex.DataAbstract.Expressions.BinaryExpression(lLeft, lRight, 
                        BranoMex.DataAbstract.Expressions.BinaryOperator.Multiply);
                    break;
                case ExpressionType.NotEqual:
                    fValue = new BranoMex.DataAbstract.Expressions.BinaryExpression(lLeft, lRight, 
                        BranoMex.DataAbstract.Expressions.BinaryOperator.NotEqual);
                    break;
                case ExpressionType.Or:
                case ExpressionType.OrElse:
                    fValue = new BranoMex.DataAbstract.Expressions.BinaryExpression(lLeft, 
                        lRight, BranoMex.DataAbstract.Expressions.BinaryOperator.Or);
                    break;
                case ExpressionType.Add:
                case ExpressionType.AddChecked:
                    fValue = new BranoMex.DataAbstract.Expressions.BinaryExpression(lLeft, lRight, 
                        BranoMex.DataAbstract.Expressions.BinaryOperator.Addition);
                    break;
                case ExpressionType.Subtract:
                case ExpressionType.SubtractChecked:
                    fValue = new BranoMex.DataAbstract.Expressions.BinaryExpression(lLeft, lRight, 
                        BranoMex.DataAbstract.Expressions.BinaryOperator.Subtraction);
                    break;
                default:
                    throw new LinqException(val.NodeType + @" not supported as a binary operator");
            }

            return val;
        }

        /// <summary>
        /// Maps the runtime type of the constant's value to a schema data type. A null value
        /// becomes a NullExpression. Boolean, string, DateTime, decimal, double, float and Guid get
        /// explicit types; other primitive type codes, such as Int32 or Int64, use the
        /// ConstantExpression constructor without a type.
        /// </summary>
        public override Expression VisitConstant(System.Linq.Expressions.ConstantExpression val)
        {
            if (val.Value == null)
                fValue = new NullExpression();
            else
            {
                switch (Type.GetTypeCode(val.Value.GetType()))
                {
                    case TypeCode.Boolean:
                        fValue = new BranoMex.DataAbstract.Expressions.ConstantExpression(val.Value, 
                            BranoMex.DataAbstract.Schema.DataType.Boolean);
                        break;
                    case TypeCode.String:
                        fValue = new BranoMex.DataAbstract.Expressions.ConstantExpression(val.Value, 
                            BranoMex.DataAbstract.Schema.DataType.WideString);
                        break;
                    case TypeCode.DateTime:
                        fValue = new BranoMex.DataAbstract.Expressions.ConstantExpression(val.Value, 
                            BranoMex.DataAbstract.Schema.DataType.DateTime);
                        break;
                    case TypeCode.Decimal:
                        fValue = new BranoMex.DataAbstract.Expressions.ConstantExpression(val.Value, 
                            BranoMex.DataAbstract.Schema.DataType.Decimal);
                        break;
                    case TypeCode.Double:
                        fValue = new BranoMex.DataAbstract.Expressions.ConstantExpression(val.Value, 
                            BranoMex.DataAbstract.Schema.DataType.Float);
                        break;
                    case TypeCode.Single:
                        fValue = new BranoMex.DataAbstract.Expressions.ConstantExpression(val.Value, 
                            BranoMex.DataAbstract.Schema.DataType.SingleFloat);
                        break;
                    // TypeCode.Object covers every non-primitive value; among these only a Guid is
                    // accepted and anything else throws.
                    case TypeCode.Object:
                        if (val.Value is Guid)
                            fValue = new BranoMex.DataAbstract.Expressions.ConstantExpression(val.Value, 
                                BranoMex.DataAbstract.Schema.DataType.Guid);
                        else
                            throw new LinqException(@"Constant '" + val.Value + @"' not supported"); 
                        
                        break;
                    default:
                        fValue = new BranoMex.DataAbstract.Expressions.ConstantExpression(val.Value);
                        break;
                }
            }

            return val;
        }

        /// <summary>
        /// Keeps only the column name; the alias is not carried into the field node.
        /// </summary>
        public override Expression VisitColumn(ColumnExpression val)
        {
            fValue = new BranoMex.DataAbstract.Expressions.FieldExpression(val.Name);
            return val;
        }

        /// <summary>
        /// Columns are visited first, which both checks that each is a plain column and records its
        /// name. Those visits also overwrite fValue, which is why it is cleared before WHERE is
        /// visited. The source is resolved next for the table name. Grouping and ordering are
        /// checked only after the filter has been translated.
        /// </summary>
        public override Expression VisitSelect(SelectExpression val)
        {
            for (var i = 0; i <= val.Columns.Count - 1; i++)
            {
                var d = val.Columns[i];
                // VisitColumn returns its node unchanged, so the type test succeeds only for a
                // bare column. A binary or constant column returns a node of another type, and a
                // Contains call returns null, so both throw.
                if (!(Visit(d.Expression) is ColumnExpression v))
                    throw new LinqException(d.Expression + @" not supported");

                fFieldNames.Add(v.Name);
            }

            if (val.From == null)
                throw new LinqException("No FROM in query");
            
            VisitSource(val.From);
            // An array that is already set is kept; only a null fParameters takes the select's
            // parameters.
            fParameters = fParameters ?? val.Parameters;
            fValue = null;
            if (val.Where != null)
                Visit(val.Where);
            
            if (val.GroupBy != null && val.GroupBy.Count > 0)
                throw new LinqException("LinqRemoteDataAdapter does not support generation DynamicWhere for GroupBy clause.");
             
            if (val.OrderBy != null && val.OrderBy.Count > 0)
                throw new LinqException("LinqRemoteDataAdapter does not support generation DynamicWhere for OrderBy clause.");
            return null;
        }

        /// <summary>
        /// Accepts only a TableExpression, recognised by its custom LinqExpressionType node type; a
        /// select or join used as a source throws.
        /// </summary>
        public override Expression VisitSource(Expression val)
        {
            switch (val.NodeType)
            {
                case (ExpressionType) LinqExpressionType.Table:
                    fTableName = (val as TableExpression).Name;
                    break;
                default:
                    throw new LinqException(val + @" not supported as a table source");
            }

            return null;
        }

        public override Expression VisitJoin(JoinExpression val) => throw new 
            LinqException("Joins are not supported with Dynamic Request");

        public override Expression VisitConditional(ConditionalExpression val) => throw new 
            LinqException("IIF expressions not supported");

        /// <summary>
        /// Turns a named value into a parameter reference by name. Its data type comes from
        /// FieldUtils.TypeToDataType applied to the type that Utilities.GetNonNullable returns for
        /// val.Type.
        /// </summary>
        public override Expression VisitNamedValue(NamedValueExpression val)
        {
            var lNonNullableType = Utilities.GetNonNullable(val.Type);
            fValue = new BranoMex.DataAbstract.Expressions.ParameterExpression(val.Name, 
                FieldUtils.TypeToDataType(lNonNullableType, false), -1);
            return val;
        }

        /// <summary>
        /// Visits the tested value, then the lower and upper bounds, saving each fValue before the
        /// next visit overwrites it, and combines the three into one between node.
        /// </summary>
        public override Expression VisitBetween(BetweenExpression val)
        {
            this.Visit(val.Expression);
            var keyExpr = fValue;
            this.Visit(val.Lower);
            var lowerExpr = fValue;
            this.Visit(val.Upper);
            WhereExpression upperExpr = fValue;
            fValue = new BranoMex.DataAbstract.Expressions.BetweenExpression(keyExpr, lowerExpr, upperExpr);
            return val;
        }
    }
}
