/*
 * Turns a tree of standard and custom LINQ query nodes into SQL text by walking it as an
 * ExpressionVisitor and appending to one StringBuilder. Format resets the alias map and buffer,
 * visits the root, and returns the text along with the parameter array carried by the select
 * nodes. Each visit override writes its own fragment and recurses into its children in output
 * order, so the order of Append calls is the order of the SQL. VisitValue and VisitPredicate
 * convert between boolean conditions and 0/1 values when a node is used in the other role. Aliases
 * are named t0, t1 and so on as they are first seen, and fDepth and fIsNested carry layout and
 * nesting state through the recursion.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Text;
using BranoMex.DataAbstract.Server;

namespace BranoMex.DataAbstract.Linq
{
    /// <summary>
    /// A visitor whose overrides write SQL into fSb rather than rebuild the tree. Callers mostly
    /// ignore the returned nodes; VisitSelect is the exception, since it reads what VisitValue
    /// returns to spot a bare column.
    /// </summary>
    internal class QueryFormatter : ExpressionVisitor
    {
        /// <summary>
        /// Tells AppendNewLine how to change fDepth before it indents: Same keeps the level, Inner
        /// adds one and Outer removes one.
        /// </summary>
        enum Indentation
        {
            Same,
            Inner,
            Outer
        }

        /// <summary>
        /// Output buffer that every visit method appends to; each Format call replaces it with a
        /// fresh one.
        /// </summary>
        StringBuilder fSb;
        /// <summary>
        /// Current indentation level. AppendNewLine writes two spaces per level, and each nested
        /// subquery raises the level on entry and lowers it on exit, so the count stays balanced.
        /// </summary>
        int fDepth;
        /// <summary>
        /// True while a source inside a FROM or JOIN is being written. VisitSource sets it and
        /// restores the previous value, and VisitSelect reads it to name the placeholder column of
        /// an empty select.
        /// </summary>
        bool fIsNested;

        /// <summary>
        /// Parameter array handed back by Format; VisitSelect fills it from a select's Parameters
        /// only while it is still null.
        /// </summary>
        DataParameter[] fParameters;
        /// <summary>
        /// Maps each alias object to its generated SQL name; Format replaces it, so numbering
        /// restarts for every query.
        /// </summary>
        Dictionary<TableAlias, string> fAliases;

        /// <summary>
        /// Names aliases by how many are already stored: the first alias seen gets "t0" and the
        /// second "t1". An alias already in the map reuses its stored name, so a column and its
        /// table print the same name when they share the alias.
        /// </summary>
        string GetAliasName(TableAlias alias)
        {
            string name;
            if (!fAliases.TryGetValue(alias, out name))
            {
                name = string.Format("t{0}", fAliases.Count);
                fAliases.Add(alias, name);
            }
            return name;
        }

        /// <summary>
        /// Nullable booleans count as booleans too, so bool? operands get the same condition
        /// handling as bool.
        /// </summary>
        bool IsBoolean(Type aType)
        {
            return aType == typeof(bool) || aType == typeof(bool?);
        }

        /// <summary>
        /// Decides whether a node already yields an SQL condition rather than a value. Comparisons
        /// and the custom IsNull, Between, Exists and In nodes always do. Not, And, Or and method
        /// calls count only when their result type is boolean, so s.StartsWith("a") is a condition
        /// while s.ToUpper() is not.
        /// </summary>
        bool IsPredicate(Expression expr)
        {
            switch (expr.NodeType)
            {
                case ExpressionType.Not:
                    return IsBoolean(((UnaryExpression)expr).Type);
                case ExpressionType.And:
                case ExpressionType.AndAlso:
                case ExpressionType.Or:
                case ExpressionType.OrElse:
                    return IsBoolean(((BinaryExpression)expr).Type);
                case ExpressionType.Equal:
                case ExpressionType.NotEqual:
                case ExpressionType.LessThan:
                case ExpressionType.LessThanOrEqual:
                case ExpressionType.GreaterThan:
                case ExpressionType.GreaterThanOrEqual:
                case (ExpressionType)LinqExpressionType.IsNull:
                case (ExpressionType)LinqExpressionType.Between:
                case (ExpressionType)LinqExpressionType.Exists:
                case (ExpressionType)LinqExpressionType.In:
                    return true;
                case ExpressionType.Call:
                    return IsBoolean(((MethodCallExpression)expr).Type);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Writes a node where SQL needs a condition. A boolean value that is not itself a
        /// condition, such as a bool column, is compared to 1, so [t0].[Active] becomes
        /// ([t0].[Active] = 1).
        /// </summary>
        Expression VisitPredicate(Expression expr)
        {
            if (IsPredicate(expr))
            {
                Visit(expr);
            }
            else
            {
                fSb.Append('(');
                Visit(expr);
                fSb.Append(" = 1)");
            }
            return expr;
        }

        /// <summary>
        /// Changes only fDepth. Code that closes a nested block without starting a new line calls
        /// this directly to undo an earlier Inner.
        /// </summary>
        void Indent(Indentation aStyle)
        {
            switch (aStyle)
            {
                case Indentation.Inner:
                    fDepth++;
                    break;
                case Indentation.Outer:
                    fDepth--;
                    break;
            }
        }

        /// <summary>
        /// The depth changes before the spaces are written, so Inner already indents the new line:
        /// from depth 1, Inner gives depth 2 and four spaces.
        /// </summary>
        void AppendNewLine(Indentation aStyle)
        {
            fSb.AppendLine();
            Indent(aStyle);
            fSb.Append(' ', 2 * fDepth);
        }

        /// <summary>
        /// Sits in front of the base dispatch. Listed standard and custom node types go on to their
        /// Visit override. A second group returns null without writing anything. Every other node
        /// type raises LinqException naming the type.
        /// </summary>
        public override Expression Visit(Expression val)
        {
            if (val == null)
                return null;
            switch (val.NodeType)
            {
                case System.Linq.Expressions.ExpressionType.Add:
                case System.Linq.Expressions.ExpressionType.AddChecked:
                case System.Linq.Expressions.ExpressionType.And:
                case System.Linq.Expressions.ExpressionType.AndAlso:
                case System.Linq.Expressions.ExpressionType.Call:
                case System.Linq.Expressions.ExpressionType.Coalesce:
                case System.Linq.Expressions.ExpressionType.Conditional:
                case System.Linq.Expressions.ExpressionType.Constant:
                case System.Linq.Expressions.ExpressionType.Convert:
                case System.Linq.Expressions.ExpressionType.ConvertChecked:
                case System.Linq.Expressions.ExpressionType.Divide:
                case System.Linq.Expressions.ExpressionType.Equal:
                case System.Linq.Expressions.ExpressionType.ExclusiveOr:
                case System.Linq.Expressions.ExpressionType.GreaterThan:
                case System.Linq.Expressions.ExpressionType.GreaterThanOrEqual:
                case System.Linq.Expressions.ExpressionType.LeftShift:
                case System.Linq.Expressions.ExpressionType.LessThan:
                case System.Linq.Expressions.ExpressionType.LessThanOrEqual:
                case System.Linq.Expressions.ExpressionType.MemberAccess:
                case System.Linq.Expressions.ExpressionType.Modulo:
                case System.Linq.Expressions.ExpressionType.Multiply:
                case System.Linq.Expressions.ExpressionType.MultiplyChecked:
                case System.Linq.Expressions.ExpressionType.Negate:
                case System.Linq.Expressions.ExpressionType.UnaryPlus:
                case System.Linq.Expressions.ExpressionType.NegateChecked:
                case System.Linq.Expressions.ExpressionType.New:
                case System.Linq.Expressions.ExpressionType.Not:
                case System.Linq.Expressions.ExpressionType.NotEqual:
                case System.Linq.Expressions.ExpressionType.Or:
                case System.Linq.Expressions.ExpressionType.OrElse:
                case System.Linq.Expressions.ExpressionType.Power:
                case System.Linq.Expressions.ExpressionType.RightShift:
                case System.Linq.Expressions.ExpressionType.Subtract:
                case System.Linq.Expressions.ExpressionType.SubtractChecked:

                // The custom node kinds are LinqExpressionType values cast to ExpressionType, so
                // they share this switch with the built-in kinds.
                case (System.Linq.Expressions.ExpressionType)LinqExpressionType.Table:
                case (System.Linq.Expressions.ExpressionType)LinqExpressionType.Column:
                case (System.Linq.Expressions.ExpressionType)LinqExpressionType.Select:
                case (System.Linq.Expressions.ExpressionType)LinqExpressionType.Projection:
                case (System.Linq.Expressions.ExpressionType)LinqExpressionType.Join:
                case (System.Linq.Expressions.ExpressionType)LinqExpressionType.Aggregate:
                case (System.Linq.Expressions.ExpressionType)LinqExpressionType.Scalar:
                case (System.Linq.Expressions.ExpressionType)LinqExpressionType.Exists:
                case (System.Linq.Expressions.ExpressionType)LinqExpressionType.In:
                case (System.Linq.Expressions.ExpressionType)LinqExpressionType.AggregateSubquery:
                case (System.Linq.Expressions.ExpressionType)LinqExpressionType.IsNull:
                case (System.Linq.Expressions.ExpressionType)LinqExpressionType.Between:
                case (System.Linq.Expressions.ExpressionType)LinqExpressionType.NamedValue:
                    return base.Visit(val);

                case System.Linq.Expressions.ExpressionType.ArrayLength:
                case System.Linq.Expressions.ExpressionType.ArrayIndex:
                case System.Linq.Expressions.ExpressionType.Invoke:
                case System.Linq.Expressions.ExpressionType.Lambda:
                case System.Linq.Expressions.ExpressionType.ListInit:
                case System.Linq.Expressions.ExpressionType.MemberInit:
                case System.Linq.Expressions.ExpressionType.NewArrayInit:
                case System.Linq.Expressions.ExpressionType.NewArrayBounds:
                case System.Linq.Expressions.ExpressionType.Parameter:
                case System.Linq.Expressions.ExpressionType.Quote:
                case System.Linq.Expressions.ExpressionType.TypeAs:
                case System.Linq.Expressions.ExpressionType.TypeIs:
                    // Nothing is appended for these kinds, so such a node leaves no text at its
                    // position in the SQL.
                    return null;

                default:
                    throw new LinqException(string.Format("The LINQ expression node of type {0} is not supported", val.NodeType));
            }
        }

        /// <summary>
        /// Counterpart of VisitPredicate for places that need a value. A condition becomes 1 or 0
        /// through CASE WHEN, so a comparison used as a column yields CASE WHEN ((a = b)) THEN 1
        /// ELSE 0 END. It returns the result of Visit, which VisitSelect inspects.
        /// </summary>
        public Expression VisitValue(Expression val)
        {
            if (IsPredicate(val))
            {
                fSb.Append("CASE WHEN (");
                val = Visit(val);
                fSb.Append(") THEN 1 ELSE 0 END");
            }
            else
            {
                val = Visit(val);
            }
            return val;
        }

        /// <summary>
        /// Resets the alias map and the buffer, walks the whole tree once and returns the
        /// accumulated text. Parameters receives whatever fParameters holds after the walk.
        /// </summary>
        public string Format(Expression val, out DataParameter[] Parameters)
        {
            fAliases = new Dictionary<TableAlias, string>();
            fSb = new StringBuilder();
            Visit(val);
            Parameters = fParameters;
            return fSb.ToString();
        }

        /// <summary>
        /// For callers that need only the SQL text; the parameter array is discarded.
        /// </summary>
        public string Format(Expression val)
        {
            DataParameter[] result;
            return Format(val, out result);
        }

        /// <summary>
        /// Only three members translate: string Length to CHARACTER_LENGTH, DateTime.Now to
        /// CURRENT_TIMESTAMP and DateTime.Today to CURRENT_DATE. Both the property name and its
        /// getter name match. Any other member, including any other string member, reaches the
        /// exception at the end.
        /// </summary>
        public override Expression VisitMemberAccess(MemberExpression val)
        {
            if (val.Member.DeclaringType == typeof(string))
            {
                if (val.Member.Name == "Length" || val.Member.Name == "get_Length")
                {
                    fSb.Append("CHARACTER_LENGTH (");
                    VisitValue(val.Expression);
                    fSb.Append(')');
                    return null;
                }
            }
            else if (val.Member.DeclaringType == typeof(DateTime))
            {
                if (val.Member.Name == "Now" || val.Member.Name == "get_Now")
                {
                    fSb.Append("CURRENT_TIMESTAMP");
                    return null;
                }
                else if (val.Member.Name == "Today" || val.Member.Name == "get_Today")
                {
                    fSb.Append("CURRENT_DATE");
                    return null;
                }
            }

            throw new LinqException("The member '" + val.Member.Name + "' is not supported");
        }

        /// <summary>
        /// Maps a fixed set of string methods to SQL functions and LIKE patterns by method name,
        /// then handles Equals and conversion operators; any other method throws. The receiver
        /// comes from val.Object and the argument from Arguments[0], so only the argument forms
        /// written below are read.
        /// </summary>
        public override Expression VisitMethodCall(MethodCallExpression val)
        {
            if (val.Method.DeclaringType == typeof(string))
            {
                if (val.Method.Name == "Trim")
                {
                    fSb.Append("TRIM( BOTH ");
                    VisitValue(val.Object);
                    fSb.Append(')');
                    return val;
                }
                else if (val.Method.Name == "TrimStart")
                {
                    fSb.Append("TRIM( LEADING ");
                    VisitValue(val.Object);
                    fSb.Append(')');
                    return val;
                }
                else if (val.Method.Name == "TrimEnd")
                {
                    fSb.Append("TRIM( TRAILING ");
                    VisitValue(val.Object);
                    fSb.Append(')');
                    return val;
                }
								else if (val.Method.Name == "Contains")
								{
									// Builds the LIKE pattern by joining wildcards in SQL:
									// name.Contains("ab") becomes ([t0].[name] LIKE '%' + 'ab' +
									// '%').
									fSb.Append('(');
									VisitValue(val.Object);
									fSb.Append(" LIKE '%' + ");
									VisitValue(val.Arguments[0]);
									fSb.Append(" + '%'");
									fSb.Append(')');
									return val;
								}
								else if (val.Method.Name == "StartsWith")
								{
									// Only a trailing wildcard is added, so the text must begin
									// with the argument.
									fSb.Append('(');
									VisitValue(val.Object);
									fSb.Append(" LIKE ");
									VisitValue(val.Arguments[0]);
									fSb.Append(" + '%'");
									fSb.Append(')');
									return val;
								}
								else if (val.Method.Name == "EndsWith")
								{
									// Only a leading wildcard is added, so the text must end with
									// the argument.
									fSb.Append('(');
									VisitValue(val.Object);
									fSb.Append(" LIKE '%' + ");
									VisitValue(val.Arguments[0]);
									fSb.Append(')');
									return val;
								}
								else if (val.Method.Name == "ToLower")
								{
									fSb.Append("LOWER ");
									fSb.Append('(');
									VisitValue(val.Object);
									fSb.Append(')');
									return val;
								}
								else if (val.Method.Name == "ToUpper")
								{
									fSb.Append("UPPER ");
									fSb.Append('(');
									VisitValue(val.Object);
									fSb.Append(')');
									return val;
								}
								else if (val.Method.Name == "Substring")
								{
									// .NET start indexes are zero based and SQL SUBSTRING
									// positions are one based, hence the added 1: s.Substring(2,
									// 3) becomes SUBSTRING ([t0].[s] FROM 2 + 1 FOR 3). With one
									// argument the FOR part is left out and SQL takes the rest of
									// the string.
									fSb.Append("SUBSTRING (");
									VisitValue(val.Object);
									fSb.Append(" FROM ");
									VisitValue(val.Arguments[0]);
									fSb.Append(" + 1");
									if (val.Arguments.Count > 1)
									{
										fSb.Append(" FOR ");
										VisitValue(val.Arguments[1]);
									}
									fSb.Append(')');
									return val;
								}

            }
            // Static object.Equals(a, b), and instance a.Equals(b) where both operands have the
            // same type, both become a plain (a = b). An Equals call matching neither form reaches
            // the exception.
            if (val.Method.Name == "Equals") 
            {
                if (val.Method.IsStatic && (val.Method.DeclaringType == typeof(object)))
                {
                    fSb.Append("(");
                    VisitValue(val.Arguments[0]);
                    fSb.Append(" = ");
                    VisitValue(val.Arguments[1]);
                    fSb.Append(")");
                    return val;
                }
                else if (!val.Method.IsStatic && (val.Arguments.Count == 1) && (val.Arguments[0].Type == val.Object.Type))
                {
                    fSb.Append("(");
                    VisitValue(val.Object);
                    fSb.Append(" = ");
                    VisitValue(val.Arguments[0]);
                    fSb.Append(")");
                    return val;
                }
            }
            else if (val.Method.IsSpecialName && ((val.Method.Name == "op_Explicit") || (val.Method.Name == "op_Implicit")))
            {
                VisitValue(val.Arguments[0]);
                return val;
            }

            throw new LinqException("The method '" + val.Method.Name + "' is not supported");
        }

        /// <summary>
        /// Each accepted case writes an opening parenthesis that the shared tail closes after the
        /// operand. Boolean Not is the exception: it writes and closes its own text and returns
        /// early.
        /// </summary>
        public override Expression VisitUnary(UnaryExpression val)
        {
            switch (val.NodeType)
            {
                case System.Linq.Expressions.ExpressionType.Negate:
                case System.Linq.Expressions.ExpressionType.NegateChecked:
                    fSb.Append(" - (");
                    break;
                case System.Linq.Expressions.ExpressionType.Not:
                    // A boolean Not is written as a condition through VisitPredicate, so !x.Active
                    // becomes (NOT (([t0].[Active] = 1))). A non-boolean Not goes through the
                    // shared operand path instead.
                    if (IsBoolean(val.Operand.Type))
                    {
                        fSb.Append("(NOT (");
                        VisitPredicate(val.Operand);
                        fSb.Append("))");
                        return val;
                    }
                    else
                    {
                        fSb.Append(" NOT ");
                        fSb.Append('(');
                    }
                    break;
                case System.Linq.Expressions.ExpressionType.UnaryPlus:
                // Conversions produce only parentheses around the operand; no SQL CAST is written.
                case System.Linq.Expressions.ExpressionType.Convert:
                case System.Linq.Expressions.ExpressionType.ConvertChecked:
                    fSb.Append('(');
                    break;
                default:
                    throw new LinqException(val.NodeType + " not supported as an unary operator");
            }
            VisitValue(val.Operand);
            fSb.Append(')');
            return val;
        }

        /// <summary>
        /// Power and Coalesce become function calls; every other operator is written in parentheses
        /// as left, operator, right. And, Or, Equal and NotEqual write their left side inside their
        /// own cases, because the form they choose depends on it.
        /// </summary>
        public override Expression VisitBinary(BinaryExpression val)
        {
            if (val.NodeType == System.Linq.Expressions.ExpressionType.Power)
            {
                fSb.Append("POWER(");
                VisitValue(val.Left);
                fSb.Append(", ");
                VisitValue(val.Right);
                fSb.Append(")");
                return val;
            }
            else if (val.NodeType == System.Linq.Expressions.ExpressionType.Coalesce)
            {
                // C# parses a ?? b ?? c as a ?? (b ?? c), so walking down the right side collects
                // every operand into one call: COALESCE(a, b, c). The first right side that is not
                // itself a Coalesce closes the list.
                fSb.Append("COALESCE(");
                VisitValue(val.Left);
                fSb.Append(", ");
                Expression right = val.Right;
                while (right.NodeType == System.Linq.Expressions.ExpressionType.Coalesce)
                {
                    var rbin = (right as BinaryExpression);
                    VisitValue(rbin.Left);
                    fSb.Append(", ");
                    right = rbin.Right;
                }
                VisitValue(right);
                fSb.Append(")");
                return val;
            }

            fSb.Append('(');

            // For these operators the left operand is written later by their own case, once the
            // choice between condition and value form is made. For all other operators it goes out
            // now, before the operator text.
            if (!(val.NodeType == System.Linq.Expressions.ExpressionType.And
                || val.NodeType == System.Linq.Expressions.ExpressionType.AndAlso
                || val.NodeType == System.Linq.Expressions.ExpressionType.Equal
                || val.NodeType == System.Linq.Expressions.ExpressionType.NotEqual
                || val.NodeType == System.Linq.Expressions.ExpressionType.Or
                || val.NodeType == System.Linq.Expressions.ExpressionType.OrElse))
            {
                VisitValue(val.Left);
            }

            switch (val.NodeType)
            {
                case System.Linq.Expressions.ExpressionType.Add:
                case System.Linq.Expressions.ExpressionType.AddChecked:
                    fSb.Append(" + ");
                    break;
                case System.Linq.Expressions.ExpressionType.And:
                case System.Linq.Expressions.ExpressionType.AndAlso:
                    // Boolean operands give a logical AND of conditions; other types, such as int,
                    // give bitwise &. The left operand's type decides for both sides.
                    if (IsBoolean(val.Left.Type))
                    {
                        VisitPredicate(val.Left);
                        fSb.Append(" AND ");
                    }
                    else
                    {
                        VisitValue(val.Left);
                        fSb.Append(" & ");
                    }

                    if (IsBoolean(val.Left.Type))
                        VisitPredicate(val.Right);
                    else
                        VisitValue(val.Right);
                    fSb.Append(')');
                    return val;
                case System.Linq.Expressions.ExpressionType.Subtract:
                case System.Linq.Expressions.ExpressionType.SubtractChecked:
                    fSb.Append(" - ");
                    break;
                case System.Linq.Expressions.ExpressionType.Multiply:
                case System.Linq.Expressions.ExpressionType.MultiplyChecked:
                    fSb.Append(" * ");
                    break;
                case System.Linq.Expressions.ExpressionType.Divide:
                    fSb.Append(" / ");
                    break;
                case System.Linq.Expressions.ExpressionType.Modulo:
                    fSb.Append(" % ");
                    break;
                case System.Linq.Expressions.ExpressionType.ExclusiveOr:
                    fSb.Append(" ^ ");
                    break;
                case System.Linq.Expressions.ExpressionType.Or:
                case System.Linq.Expressions.ExpressionType.OrElse:
                    // Same split as AND: boolean operands give OR of conditions, other types give
                    // bitwise |.
                    if (IsBoolean(val.Left.Type))
                    {
                        VisitPredicate(val.Left);
                        fSb.Append(" OR ");
                    }
                    else
                    {
                        VisitValue(val.Left);
                        fSb.Append(" | ");
                    }

                    if (IsBoolean(val.Left.Type))
                        VisitPredicate(val.Right);
                    else
                        VisitValue(val.Right);
                    fSb.Append(')');
                    return val;
                case System.Linq.Expressions.ExpressionType.LessThan:
                    fSb.Append(" < ");
                    break;
                case System.Linq.Expressions.ExpressionType.LessThanOrEqual:
                    fSb.Append(" <= ");
                    break;
                case System.Linq.Expressions.ExpressionType.GreaterThan:
                    fSb.Append(" > ");
                    break;
                case System.Linq.Expressions.ExpressionType.GreaterThanOrEqual:
                    fSb.Append(" >= ");
                    break;
                case System.Linq.Expressions.ExpressionType.Equal:
                case System.Linq.Expressions.ExpressionType.NotEqual:
                    // A null constant on either side becomes IS NULL or IS NOT NULL, because SQL =
                    // NULL is never true. x == null gives ([t0].[X] IS NULL) and null != x gives
                    // ([t0].[X] IS NOT NULL). The left side is checked first.
                    if (val.Left.NodeType == System.Linq.Expressions.ExpressionType.Constant && (val.Left as ConstantExpression).Value == null)
                    {
                        // Special case for comparison to NULL (IS [NOT] NULL)
                        VisitValue(val.Right);
                        if (val.NodeType != System.Linq.Expressions.ExpressionType.NotEqual)
                            fSb.Append(" IS NULL");
                        else
                            fSb.Append(" IS NOT NULL");
                        fSb.Append(')');
                        return val;
                    }

                    if (val.Right.NodeType == System.Linq.Expressions.ExpressionType.Constant && (val.Right as ConstantExpression).Value == null)
                    {
                        // Special case for comparison to NULL (IS [NOT] NULL)
                        VisitValue(val.Left);
                        if (val.NodeType != System.Linq.Expressions.ExpressionType.NotEqual)
                            fSb.Append(" IS NULL");
                        else
                            fSb.Append(" IS NOT NULL");
                        fSb.Append(')');
                        return val;
                    }

                    // Ordinary equality; != is written as the SQL operator <>.
                    VisitValue(val.Left);
                    if (val.NodeType == System.Linq.Expressions.ExpressionType.NotEqual)
                        fSb.Append(" <> ");
                    else
                        fSb.Append(" = ");
                    VisitValue(val.Right);
                    fSb.Append(')');
                    return val;
                default:
                    throw new LinqException(val.NodeType + " not supported as a binary operator");
            }

            // Only cases that break out of the switch reach this point. The right operand follows
            // the operator text and completes the parenthesized expression.
            if ((val.NodeType == System.Linq.Expressions.ExpressionType.And
                || val.NodeType == System.Linq.Expressions.ExpressionType.AndAlso
                || val.NodeType == System.Linq.Expressions.ExpressionType.Or
                || val.NodeType == System.Linq.Expressions.ExpressionType.OrElse) && IsBoolean(val.Left.Type))
            {
                VisitPredicate(val.Right);
            }
            else
            {
                VisitValue(val.Right);
            }

            fSb.Append(')');
            return val;
        }

        /// <summary>
        /// Writes constants as inline SQL literals. Booleans become 1 or 0. Strings and dates are
        /// quoted with embedded quotes doubled, so O'Brien becomes 'O''Brien'. Decimal, float and
        /// double use invariant formatting, so 1.5 is never written with a comma.
        /// </summary>
        public override Expression VisitConstant(ConstantExpression val)
        {
            if (val.Value == null)
            {
                fSb.Append("NULL");
            }
            else
            {
                switch (Type.GetTypeCode(val.Value.GetType()))
                {
                    case TypeCode.Boolean:
                        fSb.Append(((bool)val.Value) ? '1' : '0');
                        break;
                    case TypeCode.String:
                    case TypeCode.DateTime:
                        fSb.Append('\'');
                        // Dates use a fixed invariant pattern: year-month-day, 24-hour time and
                        // four fractional second digits.
                        fSb.Append((val.Value is DateTime ? ((DateTime)val.Value).ToString("yyyy-MM-dd HH:mm:ss.ffff", System.Globalization.CultureInfo.InvariantCulture) : val.Value.ToString()).Replace("'", "''"));
                        fSb.Append('\'');
                        break;
                    case TypeCode.Int32:
                        fSb.Append(val.Value);
                        break;
                    case TypeCode.Decimal:
                        fSb.Append(((decimal)val.Value).ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
                        break;
                    case TypeCode.Single:
                        fSb.Append(((float)val.Value).ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
                        break;
                    case TypeCode.Double:
                        fSb.Append(((double)val.Value).ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
                        break;
                    // Guid is the only object type accepted, written as its quoted text; any other
                    // non-primitive constant raises LinqException.
                    case TypeCode.Object:
                        if (val.Value is Guid)
                            fSb.Append("'" + val.Value.ToString() + "'");
                        else
                            throw new LinqException("Constant '" + val.Value + "' not supported");
                        break;
                    default:
                        // Remaining type codes, such as Int64 or Byte, go through Append(object)
                        // and appear as their ToString text without quotes.
                        fSb.Append(val.Value);
                        break;
                }
            }
            return val;
        }

        /// <summary>
        /// Writes a bracketed column name, prefixed by its table's generated alias when one is set,
        /// as in [t0].[Name]. A column without an alias prints just [Name].
        /// </summary>
        public override Expression VisitColumn(ColumnExpression val)
        {
            if (val.Alias != null)
            {
                fSb.Append('[');
                fSb.Append(GetAliasName(val.Alias));
                fSb.Append(']');
                fSb.Append('.');
            }
            fSb.Append('[');
            fSb.Append(val.Name);
            fSb.Append(']');
            return val;
        }

        /// <summary>
        /// Writes a full SELECT in a fixed clause order: SELECT, DISTINCT, TOP, SKIP, column list,
        /// FROM, WHERE, GROUP BY, ORDER BY. Each clause from FROM on starts on a new line at the
        /// current depth. It returns null, so a nested select is never mistaken for a column by its
        /// parent.
        /// </summary>
        public override Expression VisitSelect(SelectExpression val)
        {
            fSb.Append("SELECT ");
            // fParameters is filled only while it is null, so the first select reached supplies
            // the parameters. An outer select is entered before the sources in its FROM.
            fParameters = fParameters ?? val.Parameters;
            if (val.Distinct)
                fSb.Append("DISTINCT ");
            if (val.Take != null)
            {
                fSb.Append("TOP (");
                VisitValue(val.Take);
                fSb.Append(") ");
            }
            if (val.Skip != null)
            {
                fSb.Append("SKIP (");
                VisitValue(val.Skip);
                fSb.Append(") ");
            }
            if (val.Columns.Count > 0)
            {
                for (int i = 0, n = val.Columns.Count; i < n; i++)
                {

                    if (i > 0)
                        fSb.Append(", ");
                    ColumnDeclaration decl = val.Columns[i];
                    // VisitValue returns the column node when the declaration is a plain column,
                    // which lets the code skip a redundant alias. [t0].[Id] declared as Id needs
                    // no AS, while the same column declared as Key gets AS [Key]. A computed
                    // expression returns something else or null and always gets the AS.
                    ColumnExpression column = VisitValue(decl.Expression) as ColumnExpression;
                    if (column == null || decl.Name != column.Name)
                    {
                        fSb.Append(" AS ");
                        fSb.Append('[');
                        fSb.Append(decl.Name);
                        fSb.Append(']');
                    }
                }
            }
            else
            {
                // An empty column list still needs something to select. Inside a FROM or JOIN the
                // placeholder is also named tmp, so the derived table has a named column.
                fSb.Append("NULL ");
                if (fIsNested)
                    fSb.Append("AS tmp ");
            }
            if (val.From != null)
            {
                AppendNewLine(Indentation.Same);
                fSb.Append(" FROM ");
                VisitSource(val.From);
            }
            if (val.Where != null)
            {
                AppendNewLine(Indentation.Same);
                fSb.Append(" WHERE ");
                Visit(val.Where);
            }
            if (val.GroupBy != null && val.GroupBy.Count > 0)
            {
                AppendNewLine(Indentation.Same);
                fSb.Append("GROUP BY ");
                for (int i = 0, n = val.GroupBy.Count; i < n; i++)
                {
                    if (i > 0)
                    {
                        fSb.Append(", ");
                    }
                    this.Visit(val.GroupBy[i]);
                }
            }
            if (val.OrderBy != null && val.OrderBy.Count > 0)
            {
                AppendNewLine(Indentation.Same);
                fSb.Append(" ORDER BY  ");
                for (int i = 0, n = val.OrderBy.Count; i < n; i++)
                {
                    if (i > 0)
                    {
                        fSb.Append(", ");
                    }
                    // Each ordering term is written through Visit and followed by ASC or DESC,
                    // chosen by its OrderType.
                    OrderExpression exp = val.OrderBy[i];
                    Visit(exp.Expression);
                    switch (exp.OrderType)
                    {
                        case OrderType.Ascending:
                            fSb.Append(" ASC");
                            break;
                        case OrderType.Descending:
                            fSb.Append(" DESC");
                            break;
                    }
                }
            }

            return null;
        }
				
        /// <summary>
        /// Writes a table source and marks everything inside it as nested, restoring the previous
        /// flag afterwards so the enclosing select is unaffected. A table prints as [Name] AS [tN].
        /// A subquery goes in parentheses, one level deeper, followed by its alias. A join recurses
        /// through VisitJoin.
        /// </summary>
        public override Expression VisitSource(Expression val)
        {
            bool saveIsNested = fIsNested;
            fIsNested = true;
            switch ((LinqExpressionType)val.NodeType)
            {
                case LinqExpressionType.Table:
                    TableExpression table = (TableExpression)val;
                    fSb.Append('[');
                    fSb.Append(table.Name);
                    fSb.Append(']');
                    fSb.Append(" AS ");
                    fSb.Append('[');
                    fSb.Append(GetAliasName(table.Alias));
                    fSb.Append(']');
                    break;
                case LinqExpressionType.Select:
                    var select = (SelectExpression)val;
                    fSb.Append('(');
                    AppendNewLine(Indentation.Inner);
                    // The subquery passes through VisitValue and then Visit, and reaches
                    // VisitSelect with fIsNested already true.
                    VisitValue(val);
                    AppendNewLine(Indentation.Outer);
                    fSb.Append(") AS ");
                    fSb.Append('[');
                    fSb.Append(GetAliasName(select.Alias));
                    fSb.Append(']');
                    break;
                case LinqExpressionType.Join:
                    VisitJoin((JoinExpression)val);
                    break;
                default:
                    throw new LinqException(val + " not supported as a table source");
            }
            fIsNested = saveIsNested;
            return null;
        }

        /// <summary>
        /// Writes the left source, the join keyword on a new line, then the right source. Both
        /// sides go back through VisitSource, so a join whose left side is another join prints as
        /// one flat chain: [A] AS [t0], then INNER JOIN [B] AS [t1] ON the condition, then the next
        /// join.
        /// </summary>
        public override Expression VisitJoin(JoinExpression val)
        {
            VisitSource(val.Left);
            AppendNewLine(Indentation.Same);
            switch (val.JoinType)
            {
                case JoinType.CrossJoin:
                    fSb.Append("CROSS JOIN ");
                    break;
                case JoinType.InnerJoin:
                    fSb.Append("INNER JOIN ");
                    break;
                case JoinType.CrossApply:
                    fSb.Append("CROSS APPLY ");
                    break;
                case JoinType.OuterApply:
                    fSb.Append("OUTER APPLY ");
                    break;
                case JoinType.LeftOuter:
                    fSb.Append("LEFT OUTER JOIN ");
                    break;
            }
            VisitSource(val.Right);
            if (val.Condition != null)
            {
                // The condition goes through VisitPredicate, so a bare boolean still forms a valid
                // ON clause. The Inner and Outer new lines indent it one level and then restore
                // the depth.
                fSb.Append(" ON ");
                AppendNewLine(Indentation.Inner);
                VisitPredicate(val.Condition);
                AppendNewLine(Indentation.Outer);
            }
            return null;
        }

        /// <summary>
        /// Conditional nodes pass the filter in Visit but are always refused here.
        /// </summary>
        public override Expression VisitConditional(ConditionalExpression val)
        {
            throw new LinqException("IIF expressions not supported");
        }

        /// <summary>
        /// A projection contributes only the SQL of its select.
        /// </summary>
        public override Expression VisitProjection(ProjectionExpression val)
        {
            VisitValue(val.Select);
            return val;
        }

        /// <summary>
        /// Writes the SQL aggregate name and then its argument in parentheses. Count without an
        /// argument gives COUNT(*), and a distinct aggregate puts DISTINCT first, as in
        /// COUNT(DISTINCT [t0].[X]).
        /// </summary>
        public override Expression VisitAggregate(AggregateExpression val)
        {
            switch (val.AggregateType)
            {
                case AggregateType.Average:
                    fSb.Append("AVG");
                    break;
                case AggregateType.Count:
                    fSb.Append("COUNT");
                    break;
                case AggregateType.Max:
                    fSb.Append("MAX");
                    break;
                case AggregateType.Min:
                    fSb.Append("MIN");
                    break;
                case AggregateType.Sum:
                    fSb.Append("SUM");
                    break;
                default:
                    throw new LinqException("Unknown aggregate type: " + val);
            }
            fSb.Append('(');
            if (val.IsDistinct)
                fSb.Append("DISTINCT ");
            if (val.Argument != null)
                VisitValue(val.Argument);
            else if (val.AggregateType == AggregateType.Count)
                fSb.Append("*");
            fSb.Append(")");
            return val;
        }

        /// <summary>
        /// Writes the operand followed by IS NULL. Unlike the null comparison in VisitBinary, no
        /// parentheses are added around it.
        /// </summary>
        public override Expression VisitIsNull(IsNullExpression val)
        {
            VisitValue(val.Expression);
            fSb.Append(" IS NULL");
            return val;
        }

        /// <summary>
        /// No parentheses are added, so the whole BETWEEN sits directly inside whatever expression
        /// encloses it.
        /// </summary>
        public override Expression VisitBetween(BetweenExpression val)
        {
            Visit(val.Expression);
            fSb.Append(" BETWEEN ");
            Visit(val.Lower);
            fSb.Append(" AND ");
            Visit(val.Upper);
            return val;
        }

        /// <summary>
        /// The subquery opens one level deeper. After the closing parenthesis, Indent(Outer) lowers
        /// fDepth without a new line, so the next line of the enclosing query is back at its own
        /// depth.
        /// </summary>
        public override Expression VisitScalar(ScalarExpression val)
        {
            fSb.Append("(");
            AppendNewLine(Indentation.Inner);
            Visit(val.Select);
            AppendNewLine(Indentation.Same);
            fSb.Append(")");
            Indent(Indentation.Outer);
            return val;
        }

        /// <summary>
        /// Same layout as VisitScalar, so fDepth ends where it began.
        /// </summary>
        public override Expression VisitExists(ExistsExpression val)
        {
            fSb.Append("EXISTS(");
            AppendNewLine(Indentation.Inner);
            Visit(val.Select);
            AppendNewLine(Indentation.Same);
            fSb.Append(")");
            Indent(Indentation.Outer);
            return val;
        }

        /// <summary>
        /// Writes a named parameter placeholder as a colon plus the name, as in :p0. Its value
        /// comes from the DataParameter array that Format returns.
        /// </summary>
        public override Expression VisitNamedValue(NamedValueExpression val)
        {
            fSb.Append(':');
            fSb.Append(val.Name);
            return null;
        }

        /// <summary>
        /// The right side of IN is either a subquery, indented like VisitScalar, or a
        /// comma-separated list of values, each written through VisitValue, as in x IN (1, 2, 3).
        /// The subquery is checked first.
        /// </summary>
        public override Expression VisitIn(InExpression val)
        {
            VisitValue(val.Expression);
            fSb.Append(" IN (");
            if (val.Select != null)
            {
                AppendNewLine(Indentation.Inner);
                Visit(val.Select);
                AppendNewLine(Indentation.Same);
                fSb.Append(')');
                Indent(Indentation.Outer);
            }
            else if (val.Values != null)
            {
                for (int i = 0, n = val.Values.Count; i < n; i++)
                {
                    if (i > 0)
                        fSb.Append(", ");
                    VisitValue(val.Values[i]);
                }
                fSb.Append(")");
            }
            return val;
        }
    }
}
