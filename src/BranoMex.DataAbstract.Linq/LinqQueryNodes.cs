/*
 * Defines query-tree nodes that extend the standard expression tree. Each node casts a
 * LinqExpressionType value to ExpressionType for its node type, so it carries a kind outside the
 * standard set. Children are kept in readonly fields set once by the constructor, and
 * ExpressionVisitor builds new nodes rather than changing existing ones. Result types are fixed at
 * construction: bool for the IS NULL, BETWEEN and IN predicates, and for the others a type passed
 * in or taken from a child.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;

namespace BranoMex.DataAbstract.Linq
{
    /// <summary>
    /// Identity of a table or select in a query; the formatter names it t0, t1, ...
    /// </summary>
    public class TableAlias
    {
    }

    /// <summary>
    /// A select and the expression that builds each result from its columns; an aggregator turns the rows into one value.
    /// </summary>
    public class ProjectionExpression : Expression
    {
        readonly SelectExpression fSelect;
        readonly Expression fProjector;
        /// <summary>
        /// Null when the projection yields a sequence of results rather than one value.
        /// </summary>
        readonly LambdaExpression fAggregator;

        /// <summary>
        /// With an aggregator, the node's type is the aggregator body's type, so the projection
        /// stands for that single value. Otherwise it is IQueryable of the projector's type; for
        /// example, a string projector gives IQueryable&lt;string&gt;. Only the chosen branch is
        /// evaluated, so aProjector.Type is read only when there is no aggregator.
        /// </summary>
        public ProjectionExpression(SelectExpression aSelect, Expression aProjector, LambdaExpression anAggregator = null)
            : base((ExpressionType)LinqExpressionType.Projection,
                anAggregator != null ? anAggregator.Body.Type : typeof(IQueryable<>).MakeGenericType(aProjector.Type))
        {
            fSelect = aSelect;
            fProjector = aProjector;
            fAggregator = anAggregator;
        }

        public SelectExpression Select => 
            fSelect;

        public Expression Projector => 
            fProjector;

        public LambdaExpression Aggregator => 
            fAggregator;
    }

    public class AggregateExpression : Expression
    {
        readonly AggregateType fAggregateType;
        readonly Expression fArgument;
        readonly bool fIsDistinct;

        public AggregateExpression(Type aType, AggregateType anAggregateType, Expression anArgument, bool aIsDistinct)
            : base((ExpressionType)LinqExpressionType.Aggregate, aType)
        {
            fAggregateType = anAggregateType;
            fArgument = anArgument;
            fIsDistinct = aIsDistinct;
        }

        /// <summary>
        /// Shows the aggregate type's name followed by the argument in parentheses.
        /// </summary>
        public override string ToString() => 
            fAggregateType + "(" + fArgument + ")";

        public AggregateType AggregateType => 
            fAggregateType;

        public Expression Argument => 
            fArgument;

        public bool IsDistinct => 
            fIsDistinct;
    }

    /// <summary>
    /// An aggregate over a group: a column of the grouping select when it can be, the scalar subquery otherwise.
    /// </summary>
    public class AggregateSubqueryExpression : Expression
    {
        readonly TableAlias fGroupByAlias;
        readonly Expression fAggregateInGroupSelect;
        readonly ScalarExpression fAggregateAsSubquery;

        /// <summary>
        /// The node's type comes from the subquery form, so anAggregateAsSubquery must not be null;
        /// the in-group-select form is not checked against that type here.
        /// </summary>
        public AggregateSubqueryExpression(TableAlias aGroupByAlias, Expression anAggregateInGroupSelect, ScalarExpression anAggregateAsSubquery)
            : base((ExpressionType)LinqExpressionType.AggregateSubquery, anAggregateAsSubquery.Type)
        {
            fGroupByAlias = aGroupByAlias;
            fAggregateInGroupSelect = anAggregateInGroupSelect;
            fAggregateAsSubquery = anAggregateAsSubquery;
        }

        public TableAlias GroupByAlias => 
            fGroupByAlias;

        public Expression AggregateInGroupSelect => 
            fAggregateInGroupSelect;

        public ScalarExpression AggregateAsSubquery => 
            fAggregateAsSubquery;
    }

    public class IsNullExpression : Expression
    {
        readonly Expression fExpression;

        /// <summary>
        /// Always typed bool, whatever the type of the tested expression.
        /// </summary>
        public IsNullExpression(Expression anExpression)
            : base((ExpressionType)LinqExpressionType.IsNull, typeof(bool))
        {
            fExpression = anExpression;
        }

        public Expression Expression => 
            fExpression;
    }

    public class BetweenExpression : Expression
    {
        readonly Expression fExpression;
        readonly Expression fLower;
        readonly Expression fUpper;

        /// <summary>
        /// Typed bool. The two bounds are separate expressions, and ExpressionVisitor visits each
        /// one on its own.
        /// </summary>
        public BetweenExpression(Expression anExpression, Expression aLower, Expression anUpper)
            : base((ExpressionType)LinqExpressionType.Between, typeof(bool))
        {
            fExpression = anExpression;
            fLower = aLower;
            fUpper = anUpper;
        }

        public Expression Expression => 
            fExpression;

        public Expression Lower => 
            fLower;

        public Expression Upper => 
            fUpper;
    }

    /// <summary>
    /// A value sent as a named parameter (:Name) of the request.
    /// </summary>
    public class NamedValueExpression : Expression
    {
        readonly string fName;
        readonly Expression fValue;

        /// <summary>
        /// The node's type is taken from the value, so aValue must not be null. The value stays an
        /// expression, which ProjectionBuilder visits when it builds the parameter values.
        /// </summary>
        public NamedValueExpression(string aName, Expression aValue)
            : base((ExpressionType)LinqExpressionType.NamedValue, aValue.Type)
        {
            fName = aName;
            fValue = aValue;
        }

        public override string ToString() => 
            ":" + fName;

        public string Name => 
            fName;

        public Expression Value => 
            fValue;
    }

    /// <summary>
    /// expression IN (select) or expression IN (values).
    /// </summary>
    public class InExpression : SubqueryExpression
    {
        readonly Expression fExpression;
        readonly ReadOnlyCollection<Expression> fValues;

        /// <summary>
        /// In this subquery form the select goes to the base class and Values stays null, which is
        /// how ExpressionVisitor.VisitIn tells the forms apart.
        /// </summary>
        public InExpression(Expression anExpression, SelectExpression aSelect)
            : base(LinqExpressionType.In, typeof(bool), aSelect)
        {
            fExpression = anExpression;
        }

        /// <summary>
        /// This value-list form passes a null select and copies aValues into a new read-only list,
        /// so later changes to the source sequence do not reach the node. A null aValues throws
        /// from the List constructor.
        /// </summary>
        public InExpression(Expression anExpression, IEnumerable<Expression> aValues)
            : base(LinqExpressionType.In, typeof(bool), null)
        {
            fExpression = anExpression;
            fValues = new List<Expression>(aValues).AsReadOnly();
        }

        public Expression Expression => 
            fExpression;

        /// <summary>
        /// Null for the subquery form.
        /// </summary>
        public ReadOnlyCollection<Expression> Values => 
            fValues;
    }
}
