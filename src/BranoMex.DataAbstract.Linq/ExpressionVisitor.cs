/*
 * Walks a tree that mixes standard LINQ expression nodes with the query's own nodes, sending each
 * node by its runtime type to a virtual Visit method that a subclass overrides to rewrite or
 * inspect one kind of node. The non-leaf methods visit the children first and then rebuild only on
 * a changed child reference. Callers such as VisitSelect rely on VisitList handing back the very
 * same list to detect that nothing changed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;

namespace BranoMex.DataAbstract.Linq
{
    /// <summary>
    /// Visits the .NET expression nodes and the query nodes (tables, columns, selects, joins, ...).
    /// Each Visit method returns its node unchanged when nothing under it changed, a new node otherwise.
    /// </summary>
    internal abstract class ExpressionVisitor
    {
        public virtual Expression Visit(Expression val)
        {
            // Cases are tried in order against the runtime type, so the query's own node classes
            // are matched before the standard ones. A null node yields null, which lets optional
            // children such as a missing Where, Skip or Conversion pass straight through.
            switch (val)
            {
                case null:
                    return null;
                case TableExpression lTable:
                    return VisitTable(lTable);
                case ColumnExpression lColumn:
                    return VisitColumn(lColumn);
                case SelectExpression lSelect:
                    return VisitSelect(lSelect);
                case JoinExpression lJoin:
                    return VisitJoin(lJoin);
                case ProjectionExpression lProjection:
                    return VisitProjection(lProjection);
                case AggregateExpression lAggregate:
                    return VisitAggregate(lAggregate);
                case AggregateSubqueryExpression lAggregateSubquery:
                    return VisitAggregateSubquery(lAggregateSubquery);
                case ScalarExpression lScalar:
                    return VisitScalar(lScalar);
                case ExistsExpression lExists:
                    return VisitExists(lExists);
                case InExpression lIn:
                    return VisitIn(lIn);
                case IsNullExpression lIsNull:
                    return VisitIsNull(lIsNull);
                case BetweenExpression lBetween:
                    return VisitBetween(lBetween);
                case NamedValueExpression lNamedValue:
                    return VisitNamedValue(lNamedValue);
                case OuterJoinedExpression lOuterJoined:
                    return VisitOuterJoined(lOuterJoined);
                case UnaryExpression lUnary:
                    return VisitUnary(lUnary);
                case System.Linq.Expressions.BinaryExpression lBinary:
                    return VisitBinary(lBinary);
                case ConstantExpression lConstant:
                    return VisitConstant(lConstant);
                case ParameterExpression lParameter:
                    return VisitParameter(lParameter);
                case MemberExpression lMember:
                    return VisitMemberAccess(lMember);
                case MethodCallExpression lCall:
                    return VisitMethodCall(lCall);
                case LambdaExpression lLambda:
                    return VisitLambda(lLambda);
                case NewExpression lNew:
                    return VisitNew(lNew);
                case MemberInitExpression lInit:
                    // Member and list initializers have no virtual hook of their own. Their
                    // NewExpression goes through VisitNew, whose result must still be a
                    // NewExpression or the cast throws, and then each binding or initializer is
                    // visited in turn.
                    return lInit.Update((NewExpression)VisitNew(lInit.NewExpression), lInit.Bindings.Select(VisitBinding));
                case ListInitExpression lListInit:
                    return lListInit.Update((NewExpression)VisitNew(lListInit.NewExpression), lListInit.Initializers.Select(VisitElementInit));
                case NewArrayExpression lNewArray:
                    return lNewArray.Update(VisitExpressionList(lNewArray.Expressions));
                case InvocationExpression lInvocation:
                    return VisitInvocation(lInvocation);
                case ConditionalExpression lConditional:
                    return VisitConditional(lConditional);
                case TypeBinaryExpression lTypeBinary:
                    // Only the tested operand is visited; the type being tested against stays as
                    // it is.
                    return lTypeBinary.Update(Visit(lTypeBinary.Expression));
                default:
                    // Any other node kind, for example a block or a default expression, is
                    // returned without its children being visited.
                    return val;
            }
        }

        /// <summary>
        /// There are three kinds of member binding. An assignment visits its value, and a nested
        /// member binding recurses into its own bindings. The remaining case, a list binding,
        /// visits the arguments of each of its element initializers.
        /// </summary>
        MemberBinding VisitBinding(MemberBinding aBinding)
        {
            switch (aBinding)
            {
                case MemberAssignment lAssignment:
                    return lAssignment.Update(Visit(lAssignment.Expression));
                case MemberMemberBinding lMember:
                    return lMember.Update(lMember.Bindings.Select(VisitBinding));
                default:
                    var lList = (MemberListBinding)aBinding;
                    return lList.Update(lList.Initializers.Select(VisitElementInit));
            }
        }

        ElementInit VisitElementInit(ElementInit anInit) => 
            anInit.Update(VisitExpressionList(anInit.Arguments));

        /// <summary>
        /// Visits each item; returns the same list when no item changed.
        /// </summary>
        protected static ReadOnlyCollection<T> VisitList<T>(ReadOnlyCollection<T> aList, Func<T, T> aVisit) where T : class
        {
            // A null list stays null, so callers need no check for an optional list.
            if (aList == null)
                return null;
            // The copy is made lazily: nothing is allocated until an item changes, and then the
            // untouched items before it are copied. Example: for [a, b, c] where only b visits to
            // b2, i = 1 builds [a] and adds b2, then i = 2 appends c, giving [a, b2, c]. If no
            // item changes, aList itself is returned.
            List<T> lNew = null;
            for (int i = 0; i < aList.Count; i++)
            {
                T lItem = aVisit(aList[i]);
                if (lNew != null)
                    lNew.Add(lItem);
                else if (lItem != aList[i])
                {
                    lNew = new List<T>(aList.Take(i));
                    lNew.Add(lItem);
                }
            }
            return lNew == null ? aList : lNew.AsReadOnly();
        }

        protected ReadOnlyCollection<Expression> VisitExpressionList(ReadOnlyCollection<Expression> aList) => 
            VisitList(aList, Visit);

        /// <summary>
        /// A declaration is rebuilt, under the same name, only when its expression changed, so
        /// VisitList can tell from identity whether the column list changed.
        /// </summary>
        protected ReadOnlyCollection<ColumnDeclaration> VisitColumnDeclarations(ReadOnlyCollection<ColumnDeclaration> aColumns) => 
            VisitList(aColumns, c =>
            {
                Expression lExpr = Visit(c.Expression);
                return lExpr == c.Expression ? c : new ColumnDeclaration(c.Name, lExpr);
            });

        protected ReadOnlyCollection<OrderExpression> VisitOrderBy(ReadOnlyCollection<OrderExpression> anOrderBy) => 
            VisitList(anOrderBy, o =>
            {
                Expression lExpr = Visit(o.Expression);
                return lExpr == o.Expression ? o : new OrderExpression(o.OrderType, lExpr);
            });

        public virtual Expression VisitUnary(UnaryExpression val) => 
            val.Update(Visit(val.Operand));

        /// <summary>
        /// Conversion is null for most binary nodes, and Visit passes that null through. When a
        /// Conversion is present, it must still visit to a LambdaExpression or the cast throws.
        /// </summary>
        public virtual Expression VisitBinary(System.Linq.Expressions.BinaryExpression val) => 
            val.Update(Visit(val.Left), (LambdaExpression)Visit(val.Conversion), Visit(val.Right));

        public virtual Expression VisitConstant(ConstantExpression val) => 
            val;

        public virtual Expression VisitParameter(ParameterExpression val) => 
            val;

        /// <summary>
        /// For a static member the target expression is null, which Visit returns as null.
        /// </summary>
        public virtual Expression VisitMemberAccess(MemberExpression val) => 
            val.Update(Visit(val.Expression));

        /// <summary>
        /// When the span pattern matches, the call is replaced and the replacement is visited
        /// again, so overrides only see Enumerable.Contains. For example, ids.Contains(m.CODIGO) on
        /// an int[] becomes Enumerable.Contains&lt;int&gt;(ids, m.CODIGO). The element type comes
        /// from the second argument, and the array comes from inside the op_Implicit call.
        /// </summary>
        public virtual Expression VisitMethodCall(MethodCallExpression val)
        {
            // C# 14 binds array.Contains(x) to MemoryExtensions.Contains(span, x): read it as Enumerable.Contains(array, x)
            if (val.Method.DeclaringType == typeof(MemoryExtensions) && val.Method.Name == "Contains" && val.Arguments.Count == 2
                && val.Arguments[0] is MethodCallExpression lSpan && lSpan.Method.Name == "op_Implicit")
                return Visit(Expression.Call(typeof(Enumerable), "Contains", new[] { val.Arguments[1].Type }, lSpan.Arguments[0], val.Arguments[1]));
            // A static call has a null Object, which Visit passes through; the arguments are
            // visited as one list so an unchanged call keeps its argument collection.
            return val.Update(Visit(val.Object), VisitExpressionList(val.Arguments));
        }

        protected static bool HasItems<T>(ICollection<T> aList) => 
            aList != null && aList.Count > 0;

        /// <summary>
        /// Only the body is visited, not the parameters. The lambda is rebuilt with its original
        /// delegate type, so a typed Expression&lt;TDelegate&gt; keeps that type.
        /// </summary>
        public virtual Expression VisitLambda(LambdaExpression val)
        {
            Expression lBody = Visit(val.Body);
            return lBody == val.Body ? val : Expression.Lambda(val.Type, lBody, val.Parameters);
        }

        public virtual Expression VisitNew(NewExpression val) => 
            val.Update(VisitExpressionList(val.Arguments));

        public virtual Expression VisitInvocation(InvocationExpression val) => 
            val.Update(Visit(val.Expression), VisitExpressionList(val.Arguments));

        public virtual Expression VisitConditional(ConditionalExpression val) => 
            val.Update(Visit(val.Test), Visit(val.IfTrue), Visit(val.IfFalse));

        public virtual Expression VisitTable(TableExpression val) => 
            val;

        public virtual Expression VisitColumn(ColumnExpression val) => 
            val;

        /// <summary>
        /// Alias, type, parameters and the Distinct flag are carried over unvisited. The select is
        /// rebuilt only when one of the seven visited parts came back different.
        /// </summary>
        public virtual Expression VisitSelect(SelectExpression val)
        {
            // the source first: rewriters change a select's columns before the columns that use them are visited
            Expression lFrom = VisitSource(val.From);
            Expression lWhere = Visit(val.Where);
            var lColumns = VisitColumnDeclarations(val.Columns);
            var lOrderBy = VisitOrderBy(val.OrderBy);
            var lGroupBy = VisitExpressionList(val.GroupBy);
            Expression lSkip = Visit(val.Skip);
            Expression lTake = Visit(val.Take);
            if (lFrom != val.From || lWhere != val.Where || lColumns != val.Columns || lOrderBy != val.OrderBy
                || lGroupBy != val.GroupBy || lSkip != val.Skip || lTake != val.Take)
                return new SelectExpression(val.Type, val.Alias, lColumns, lFrom, lWhere, val.Parameters, lOrderBy, lGroupBy, val.Distinct, lSkip, lTake);
            return val;
        }

        /// <summary>
        /// This is the hook for the From of a select and for both sides of a join. Overriding it
        /// changes how sources are visited without changing how other expressions are handled.
        /// </summary>
        public virtual Expression VisitSource(Expression val) => 
            Visit(val);

        public virtual Expression VisitJoin(JoinExpression val)
        {
            Expression lLeft = VisitSource(val.Left);
            Expression lRight = VisitSource(val.Right);
            Expression lCondition = Visit(val.Condition);
            if (lLeft != val.Left || lRight != val.Right || lCondition != val.Condition)
                return new JoinExpression(val.Type, lLeft, lRight, lCondition, val.JoinType);
            return val;
        }

        /// <summary>
        /// The select must visit to a SelectExpression or the cast throws; the aggregator is
        /// neither visited nor replaced.
        /// </summary>
        public virtual Expression VisitProjection(ProjectionExpression val)
        {
            var lSelect = (SelectExpression)Visit(val.Select);
            Expression lProjector = Visit(val.Projector);
            if (lSelect != val.Select || lProjector != val.Projector)
                return new ProjectionExpression(lSelect, lProjector, val.Aggregator);
            return val;
        }

        public virtual Expression VisitAggregate(AggregateExpression val)
        {
            Expression lArgument = Visit(val.Argument);
            return lArgument == val.Argument ? val : new AggregateExpression(val.Type, val.AggregateType, lArgument, val.IsDistinct);
        }

        /// <summary>
        /// Only the subquery form is visited. The group alias and the in-group-select form are
        /// passed on unchanged, so reaching the latter takes an override of this method.
        /// </summary>
        public virtual Expression VisitAggregateSubquery(AggregateSubqueryExpression val)
        {
            var lSubquery = (ScalarExpression)Visit(val.AggregateAsSubquery);
            return lSubquery == val.AggregateAsSubquery ? val : new AggregateSubqueryExpression(val.GroupByAlias, val.AggregateInGroupSelect, lSubquery);
        }

        /// <summary>
        /// The wrapped select must still visit to a SelectExpression or the cast throws.
        /// </summary>
        public virtual Expression VisitScalar(ScalarExpression val)
        {
            var lSelect = (SelectExpression)Visit(val.Select);
            return lSelect == val.Select ? val : new ScalarExpression(val.Type, lSelect);
        }

        public virtual Expression VisitExists(ExistsExpression val)
        {
            var lSelect = (SelectExpression)Visit(val.Select);
            return lSelect == val.Select ? val : new ExistsExpression(lSelect);
        }

        /// <summary>
        /// The two forms are told apart by Select. When Select is set, the subquery is visited and
        /// the values are ignored; otherwise the value list is visited and the node is rebuilt
        /// through the values constructor.
        /// </summary>
        public virtual Expression VisitIn(InExpression val)
        {
            Expression lExpr = Visit(val.Expression);
            if (val.Select != null)
            {
                var lSelect = (SelectExpression)Visit(val.Select);
                return lExpr == val.Expression && lSelect == val.Select ? val : new InExpression(lExpr, lSelect);
            }
            var lValues = VisitExpressionList(val.Values);
            return lExpr == val.Expression && lValues == val.Values ? val : new InExpression(lExpr, lValues);
        }

        public virtual Expression VisitIsNull(IsNullExpression val)
        {
            Expression lExpr = Visit(val.Expression);
            return lExpr == val.Expression ? val : new IsNullExpression(lExpr);
        }

        public virtual Expression VisitBetween(BetweenExpression val)
        {
            Expression lExpr = Visit(val.Expression);
            Expression lLower = Visit(val.Lower);
            Expression lUpper = Visit(val.Upper);
            if (lExpr != val.Expression || lLower != val.Lower || lUpper != val.Upper)
                return new BetweenExpression(lExpr, lLower, lUpper);
            return val;
        }

        public virtual Expression VisitNamedValue(NamedValueExpression val) => 
            val;

        public virtual Expression VisitOuterJoined(OuterJoinedExpression val)
        {
            Expression lTest = Visit(val.Test);
            Expression lExpr = Visit(val.Expression);
            return lTest == val.Test && lExpr == val.Expression ? val : new OuterJoinedExpression(lTest, lExpr);
        }
    }
}
