/*
 * Defines the custom expression nodes that describe a translated query: tables, columns, selects,
 * joins, outer-join markers and subqueries. Each is built on Expression with a node type cast from
 * LinqExpressionType, so visitors can tell them apart from standard nodes. The nodes are
 * immutable. SelectExpression's editing methods return a new select built from the current fields
 * with one part replaced, or the same instance when nothing changes. Aliases tie columns to the
 * table or select that declares them, and the ToString overrides render SQL-like text.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Text;
using System.Data;
using BranoMex.DataAbstract.Server;
namespace BranoMex.DataAbstract.Linq
{
    /// <summary>
    /// Base for nodes that declare a TableAlias; the alias may be null, which the table and select
    /// ToString methods handle.
    /// </summary>
    public class AliasedExpression : Expression
    {
        TableAlias fAlias;

        public AliasedExpression(ExpressionType anExprType, Type aType, TableAlias anAlias)
            : base(anExprType, aType)
        {
            fAlias = anAlias;
        }

        public TableAlias Alias =>  
            fAlias;
        
    }
    
    public class TableExpression : AliasedExpression
    {
        readonly string fName;

        public TableExpression(Type aType, TableAlias anAlias, string aName)
            : base((ExpressionType)(LinqExpressionType.Table), aType, anAlias)
        {
            fName = aName;
        }

        public override string ToString()
        {
            // Example: table Customers whose alias prints as t0 renders "Customers as t0"; a null
            // alias, or one whose text is empty, renders only the name.
            var lStr =  this.Alias?.ToString();
            if (!string.IsNullOrEmpty(lStr))
                lStr = " as " + lStr;
            return string.Format("{0}{1}", fName, lStr);
        }

        public string Name => 
            fName;
        
    }

    /// <summary>
    /// Refers to a column by name within the table or select that declares its alias. ToString
    /// calls Alias.ToString() directly, so it needs a non-null alias.
    /// </summary>
    public class ColumnExpression : Expression
    {
        readonly TableAlias fAlias;
        readonly string fName;

        public ColumnExpression(Type aType, TableAlias anAlias, string aName)
            : base((ExpressionType)(LinqExpressionType.Column), aType)
        {
            fAlias = anAlias;
            fName = aName;
        }

        public override string ToString() => 
            Alias.ToString() + ".C(" + fName + ")";
        

        public TableAlias Alias =>  
            fAlias;

        public string Name =>  
            fName;
        
    }
    
    /// <summary>
    /// Pairs an output column name with the expression that produces it. ToString gives "expr as
    /// name", with an empty expression part when the expression is null.
    /// </summary>
    public class ColumnDeclaration
    {
        readonly string fName;
        readonly Expression fExpression;

        public ColumnDeclaration(string aName, Expression anExpression)
        {
            fName = aName;
            fExpression = anExpression;
        }

        public override string ToString()
        {
            return (Expression == null ? "" : Expression.ToString()) + " as " + fName;
        }

        public string Name => 
            fName;

        public Expression Expression => 
            fExpression;
        
    } 

    public class OrderExpression
    {
        readonly OrderType fOrderType;
        readonly Expression fExpression;
        
        public OrderExpression(OrderType anOrderType, Expression anExpression)
        {
            fOrderType = anOrderType;
            fExpression = anExpression;
        }

        public override string ToString() => 
            "order by " + Expression + " " + OrderType;

        public OrderType OrderType => 
            fOrderType;

        public Expression Expression => 
            fExpression;
        
    }
    
    /// <summary>
    /// Immutable description of one SELECT: columns, source, filter, ordering, grouping, distinct
    /// flag, skip and take expressions, and the parameter array that travels with it. OrderBy and
    /// GroupBy stay null unless given, while Columns is always a collection.
    /// </summary>
    public class SelectExpression : AliasedExpression
    {
        readonly ReadOnlyCollection<ColumnDeclaration> fColumns;
        readonly bool fDistinct;
        readonly Expression fFrom;
        readonly Expression fWhere;
        readonly ReadOnlyCollection<OrderExpression> fOrderBy;
        readonly ReadOnlyCollection<Expression> fGroupBy;
        readonly Expression fTake;
        readonly Expression fSkip;
        readonly DataParameter[] fParameters;

        /// <summary>
        /// Builds the text with a new QueryFormatter on every call, so QueryText is recomputed each
        /// time it is read.
        /// </summary>
        private string GetQueryText()
        {
            return (new QueryFormatter()).Format(this);
        }
        
        public SelectExpression(Type aType, TableAlias anAlias, IEnumerable<ColumnDeclaration> aCols, Expression aFrom, 
            Expression aWhere, DataParameter[] aParameters, IEnumerable<OrderExpression> anOrderBy = null, 
            IEnumerable<Expression> aGroupBy = null, bool aIsDistinct = false, Expression aSkip = null, Expression aTake = null)
            : base((ExpressionType)(LinqExpressionType.Select), aType, anAlias)
        {
            // A ReadOnlyCollection is reused as is; any other sequence is copied into a new list,
            // so later changes to the caller's list do not reach this node. aCols must not be
            // null, because the List constructor rejects null.
            fColumns = aCols as ReadOnlyCollection<ColumnDeclaration>;
            if (fColumns == null)
                fColumns = new List<ColumnDeclaration>(aCols).AsReadOnly();
            fOrderBy = anOrderBy as ReadOnlyCollection<OrderExpression>;
            // Ordering and grouping stay null when none is passed, which is why readers check for
            // null before Count.
            if (fOrderBy == null && anOrderBy != null)
                fOrderBy = new List<OrderExpression>(anOrderBy).AsReadOnly();
            fGroupBy = aGroupBy as ReadOnlyCollection<Expression>;
            if (fGroupBy == null && aGroupBy != null)
                fGroupBy = new List<Expression>(aGroupBy).AsReadOnly();
            fFrom = aFrom;
            fWhere = aWhere;
            fDistinct = aIsDistinct;
            fParameters = aParameters;
            fTake = aTake;
            fSkip = aSkip;
        }

        /// <summary>
        /// Renders the columns separated by commas, then FROM, the alias, WHERE, and each ordering
        /// appended in turn.
        /// </summary>
        public override string ToString()
        {
            StringBuilder lSb = new StringBuilder();
            lSb.Append("SELECT ");
            if (fColumns != null)
                for (int i = 0, n = fColumns.Count; i < n; i++)
                    lSb.Append(i == 0 ? "" : ", ").Append(fColumns[i]);
            lSb.Append(" FROM ");
            lSb.Append(fFrom);
            if (Alias != null)
            {
                lSb.Append(" AS ");
                lSb.Append(Alias);
            }
            if (fWhere != null)
            {
                lSb.Append(" WHERE ");
                lSb.Append(fWhere);
            }
            if (fOrderBy != null)
                for (int i = 0, n = fOrderBy.Count; i < n; i++)
                    lSb.Append(fOrderBy[i]);
            return lSb.ToString();
        }

        /// <summary>
        /// Appends the column at the end, unlike ApplyColumns, which sorts; every other part of the
        /// select is carried over.
        /// </summary>
        public SelectExpression AddColumn(ColumnDeclaration column)
        {
            var lCols = new List<ColumnDeclaration>(fColumns);
            lCols.Add(column);
            return new SelectExpression(base.Type, Alias, lCols, fFrom, fWhere, fParameters, fOrderBy, fGroupBy, fDistinct, fSkip, fTake);
        }

        /// <summary>
        /// Removes only the first column equal to the argument, and ColumnDeclaration does not
        /// override Equals, so this means the same instance. A new select is returned even when
        /// nothing was removed.
        /// </summary>
        public SelectExpression RemoveColumn(ColumnDeclaration column)
        {
            var lCols = new List<ColumnDeclaration>(fColumns);
            lCols.Remove(column);
            return new SelectExpression(base.Type, Alias, lCols, fFrom, fWhere, fParameters, fOrderBy, fGroupBy, fDistinct, fSkip, fTake);
        }
        
        /// <summary>
        /// Replaces the column list with the given columns sorted by Name, so the same columns
        /// given in any order produce the same layout.
        /// </summary>
        public SelectExpression ApplyColumns(IEnumerable<ColumnDeclaration> aColumns)
        {
            return new SelectExpression(base.Type, Alias, aColumns.OrderBy(c => c.Name),
                fFrom, fWhere, fParameters, fOrderBy, fGroupBy, fDistinct, fSkip, fTake);
        }

        /// <summary>
        /// Returns the same instance when the flag already matches; only a change creates a new
        /// select.
        /// </summary>
        public SelectExpression SetDistinct(bool isDistinct)
        {
            if (fDistinct != isDistinct)
                return new SelectExpression(base.Type, Alias, fColumns, fFrom, fWhere, fParameters, fOrderBy, fGroupBy, isDistinct, fSkip, fTake);
            return this;
        }

        /// <summary>
        /// The test is by reference, since Expression does not overload the operators, so an equal
        /// but separate where tree still produces a new select; SetSkip and SetTake compare the
        /// same way.
        /// </summary>
        public SelectExpression SetWhere(Expression aWhere)
        {
            if (aWhere != fWhere)
                return new SelectExpression(base.Type, Alias, fColumns, fFrom, aWhere, fParameters, fOrderBy, fGroupBy, fDistinct, fSkip, fTake);
            return this;
        }

        /// <summary>
        /// Copies the existing orderings, if any, and appends the new one last, so earlier
        /// orderings keep their place ahead of it.
        /// </summary>
        public SelectExpression AddOrderExpression(OrderExpression ordering)
        {
            List<OrderExpression> lNewOrdering = new List<OrderExpression>();
            if (fOrderBy != null)
            {
                lNewOrdering.AddRange(fOrderBy);
            }
            lNewOrdering.Add(ordering);
            return new SelectExpression(base.Type, Alias,
                fColumns, fFrom, fWhere, fParameters, lNewOrdering, fGroupBy, fDistinct, fSkip, fTake);
        }

        /// <summary>
        /// Returns this when there is no ordering; otherwise it returns a new select even if the
        /// ordering was not found. Removal uses reference equality, as OrderExpression does not
        /// override Equals.
        /// </summary>
        public SelectExpression RemoveOrderExpression(OrderExpression ordering)
        {
            if (fOrderBy != null && fOrderBy.Count > 0)
            {
                List<OrderExpression> copy = new List<OrderExpression>(fOrderBy);
                copy.Remove(ordering);
                return new SelectExpression(base.Type, Alias,
                    fColumns, fFrom, fWhere, fParameters, copy, fGroupBy, fDistinct, fSkip, fTake);
            }
            return this;
        }

        /// <summary>
        /// Same pattern as AddOrderExpression: the existing grouping list, or an empty one, gets
        /// the new expression appended last.
        /// </summary>
        public SelectExpression AddGroupExpression(Expression expression)
        {
            List<Expression> lNewGroupbys = new List<Expression>();
            if (fGroupBy != null)
                lNewGroupbys.AddRange(fGroupBy);
            lNewGroupbys.Add(expression);
            return new SelectExpression(base.Type, Alias,
                fColumns, fFrom, fWhere, fParameters, fOrderBy, lNewGroupbys, fDistinct, fSkip, fTake);
        }

        public SelectExpression RemoveGroupExpression(Expression expression)
        {
            if (fGroupBy != null && fGroupBy.Count > 0)
            {
                List<Expression> copy = new List<Expression>(fGroupBy);
                copy.Remove(expression);
                return new SelectExpression(base.Type, Alias,
                    fColumns, fFrom, fWhere, fParameters, fOrderBy, copy, fDistinct, fSkip, fTake);
            }
            return this;
        }

        public SelectExpression SetSkip(Expression aSkip)
        {
            if (aSkip != fSkip)
                return new SelectExpression(base.Type, Alias,
                    fColumns, fFrom, fWhere, fParameters, fOrderBy, fGroupBy, fDistinct, aSkip, fTake);
            return this;
        }

        public SelectExpression SetTake(Expression aTake)
        {
            if (aTake != fTake)
                return new SelectExpression(base.Type, Alias,
                    fColumns, fFrom, fWhere, fParameters, fOrderBy, fGroupBy, fDistinct, fSkip, aTake);
            return this;
        }

        /// <summary>
        /// Wraps this select as an inner select under newAlias and returns an outer select that
        /// reads from it, keeping this select's alias. The outer columns come from ColumnMapper.Map
        /// applied to this select, with the aliases DeclaredAliasGatherer collects from fFrom and
        /// with newAlias. The outer carries no filter, ordering, grouping, paging or parameters and
        /// is not distinct, while the inner keeps all of them.
        /// </summary>
        public SelectExpression AddRedundantSelect(TableAlias newAlias)
        {
            SelectExpression lNewSelect = ColumnMapper.Map(DeclaredAliasGatherer.Gather(fFrom), newAlias, this) as SelectExpression;
            SelectExpression newInner = new SelectExpression(base.Type, newAlias, fColumns, fFrom, fWhere, fParameters, fOrderBy, fGroupBy, fDistinct, fSkip, fTake);
            return new SelectExpression(base.Type, Alias, lNewSelect.fColumns, newInner, 
                null, null, null, null, false, null, null);
        }

        /// <summary>
        /// Only a select whose source is itself a select is handed to SubqueryRemover with that
        /// inner select; any other source returns this.
        /// </summary>
        public SelectExpression RemoveRedundantFrom()
        {
            SelectExpression innerSelect = fFrom as SelectExpression;
            if (innerSelect != null)
                return SubqueryRemover.Remove(this, new SelectExpression[] { innerSelect });
            return this;
        }

        public ReadOnlyCollection<ColumnDeclaration> Columns => 
            fColumns;

        public bool Distinct => 
            fDistinct;

        public Expression From => 
            fFrom;

        public Expression Where => 
            fWhere;

        public ReadOnlyCollection<OrderExpression> OrderBy => 
            fOrderBy;

        public ReadOnlyCollection<Expression> GroupBy => 
            fGroupBy;

        public Expression Take => 
            fTake;

        public Expression Skip => 
            fSkip;

        public DataParameter[] Parameters => 
            fParameters;

        public string QueryText => GetQueryText();
    }
    
    /// <summary>
    /// Joins two sources with a join type and a condition; ToString returns null when there is no
    /// left side.
    /// </summary>
    public class JoinExpression : Expression
    {
        readonly Expression fCondition;
        readonly Expression fLeft;
        readonly Expression fRight;
        readonly JoinType fJoinType;

        public override string ToString()
        {
            if (fLeft == null)
                return null;
            return fLeft.ToString() + " " + fJoinType + " " + 
                   fRight + " ON " + fCondition;
        }

        public JoinExpression(Type aType, Expression aLeft, Expression aRight, 
            Expression aCondition, JoinType aJoinType)
            : base((ExpressionType)(LinqExpressionType.Join), aType)
        {
            fLeft = aLeft;
            fRight = aRight;
            fCondition = aCondition;
            fJoinType = aJoinType;
        }

        public Expression Condition => 
            fCondition;

        public Expression Left => 
            fLeft;

        public Expression Right => 
            fRight;

        public JoinType JoinType => 
            fJoinType;
        
    }
    
    /// <summary>
    /// Pairs a test expression with a wrapped expression and takes the node's type from the wrapped
    /// one, so anExpression must not be null.
    /// </summary>
    public class OuterJoinedExpression : Expression
    {
        readonly Expression fTest;
        readonly Expression fExpression;

        public OuterJoinedExpression(Expression aTest, Expression anExpression)
            : base((ExpressionType)(LinqExpressionType.OuterJoined), anExpression.Type)
        {
            fTest = aTest;
            fExpression = anExpression;
        }

        public Expression Test => 
            fTest;

        public Expression Expression => 
            fExpression;
        
    }

    /// <summary>
    /// Base for nodes that embed a whole select; the node type passed in tells the scalar and
    /// exists forms apart.
    /// </summary>
    public class SubqueryExpression : Expression
    {
        private readonly SelectExpression fSelect;

        public SubqueryExpression(LinqExpressionType eType, Type aType, SelectExpression aSelect)
            : base((ExpressionType)eType, aType)
        {
            fSelect = aSelect;
        }

        public SelectExpression Select => 
            fSelect;
        
    }
    
    public class ScalarExpression : SubqueryExpression
    {

        public ScalarExpression(Type aType, SelectExpression aSelect)
            : base(LinqExpressionType.Scalar, aType, aSelect)
        {
        }
    }
     
    /// <summary>
    /// The node's type is always bool, whatever the embedded select returns.
    /// </summary>
    public class ExistsExpression : SubqueryExpression
    {

        public ExistsExpression(SelectExpression aSelect)
            : base(LinqExpressionType.Exists, typeof(bool), aSelect)
        {
        }
    }
}
