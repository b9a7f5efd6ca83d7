/*
 * Rewrites a tree of select, join, column and projection expressions, one pass per visitor class.
 * Each pass copies only the nodes it changes and returns the unchanged node otherwise, so callers
 * compare results by reference to tell whether anything changed. The passes move aggregates into
 * their grouping select, prune unused columns, remove or merge subqueries, turn applies into
 * joins, lift orderings outward and turn constants into named parameters. The remaining classes
 * are small walkers that the passes call to collect aliases, nodes, aggregates or named values.
 * Most passes are started through a static method that builds a fresh visitor, so their per-pass
 * state lives only for one call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using BranoMex.DataAbstract.Server;

namespace BranoMex.DataAbstract.Linq
{
    /// <summary>
    /// Moves the aggregates over a group into the select that groups, where it can.
    /// </summary>
    internal class AggregateRewriter : ExpressionVisitor
    {
        /// <summary>
        /// Every aggregate subquery in the whole tree, gathered before the visit starts and keyed
        /// by the alias of the select that does the grouping, so VisitSelect already knows which
        /// aggregates belong to a select when it reaches that select.
        /// </summary>
        readonly ILookup<TableAlias, AggregateSubqueryExpression> fLookup;
        /// <summary>
        /// Filled by VisitSelect and read by VisitAggregateSubquery: each aggregate maps to the
        /// column that now carries it in its grouping select.
        /// </summary>
        readonly Dictionary<AggregateSubqueryExpression, Expression> fMap = new Dictionary<AggregateSubqueryExpression, Expression>();

        AggregateRewriter(Expression anExpression)
        {
            fLookup = NodeGatherer<AggregateSubqueryExpression>.Gather(anExpression).ToLookup(a => a.GroupByAlias);
        }

        public static Expression Rewrite(Expression anExpression) => 
            new AggregateRewriter(anExpression).Visit(anExpression);

        /// <summary>
        /// Children are rewritten first; then any select named as a group by some aggregate gets
        /// one extra column per aggregate.
        /// </summary>
        public override Expression VisitSelect(SelectExpression val)
        {
            val = (SelectExpression)base.VisitSelect(val);
            if (!fLookup.Contains(val.Alias))
                return val;
            var lColumns = new List<ColumnDeclaration>(val.Columns);
            foreach (AggregateSubqueryExpression lAggregate in fLookup[val.Alias])
            {
                // The base name counts the declarations so far, so a select with 3 columns offers
                // "agg3" and then "agg4", because the list grows on each pass; UniqueName is
                // checked against every declaration in the list.
                string lName = ColumnProjector.UniqueName(lColumns, "agg" + lColumns.Count);
                lColumns.Add(new ColumnDeclaration(lName, lAggregate.AggregateInGroupSelect));
                // The aggregate is read back as a column of this select's alias, typed as the
                // aggregate.
                fMap[lAggregate] = new ColumnExpression(lAggregate.Type, val.Alias, lName);
            }
            return new SelectExpression(val.Type, val.Alias, lColumns, val.From, val.Where, val.Parameters, val.OrderBy, val.GroupBy, val.Distinct, val.Skip, val.Take);
        }

        /// <summary>
        /// The column replacement only happens when the grouping select was visited before this
        /// aggregate; otherwise the map has no entry and the aggregate keeps its stand-alone
        /// subquery form, which is visited in turn.
        /// </summary>
        public override Expression VisitAggregateSubquery(AggregateSubqueryExpression val) => 
            fMap.TryGetValue(val, out Expression lColumn) ? lColumn : Visit(val.AggregateAsSubquery);
    }

    /// <summary>
    /// Drops the columns of the selects that nothing uses; each select's users are visited before it.
    /// </summary>
    internal class UnusedColumnRemover : ExpressionVisitor
    {
        /// <summary>
        /// Per alias, the column names referenced by everything visited so far; an entry is removed
        /// once its select has been pruned.
        /// </summary>
        readonly Dictionary<TableAlias, HashSet<string>> fUsed = new Dictionary<TableAlias, HashSet<string>>();

        public Expression Remove(Expression anExpression) => 
            Visit(anExpression);

        void MarkUsed(TableAlias anAlias, string aName)
        {
            if (!fUsed.TryGetValue(anAlias, out HashSet<string> lNames))
                fUsed.Add(anAlias, lNames = new HashSet<string>());
            lNames.Add(aName);
        }

        public override Expression VisitColumn(ColumnExpression val)
        {
            MarkUsed(val.Alias, val.Name);
            return val;
        }

        /// <summary>
        /// A scalar subquery yields its select's first column, so that column is marked to survive
        /// pruning; the select must have at least one column.
        /// </summary>
        public override Expression VisitScalar(ScalarExpression val)
        {
            MarkUsed(val.Select.Alias, val.Select.Columns[0].Name);
            return base.VisitScalar(val);
        }

        public override Expression VisitIn(InExpression val)
        {
            // Select is null for an IN over a list of values, which names no column.
            if (val.Select != null)
                MarkUsed(val.Select.Alias, val.Select.Columns[0].Name);
            return base.VisitIn(val);
        }

        public override Expression VisitProjection(ProjectionExpression val)
        {
            // The projector is visited before the select, so the columns the client reads are
            // marked before the select decides what to keep; in the reverse order every column
            // would be dropped.
            Expression lProjector = Visit(val.Projector);
            var lSelect = (SelectExpression)Visit(val.Select);
            return lProjector == val.Projector && lSelect == val.Select ? val : new ProjectionExpression(lSelect, lProjector, val.Aggregator);
        }

        public override Expression VisitJoin(JoinExpression val)
        {
            // The condition reads columns of both sides, so it is visited before either side is
            // pruned; the right side goes before the left so that the left columns it refers to
            // are marked in time.
            Expression lCondition = Visit(val.Condition);
            Expression lRight = VisitSource(val.Right);
            Expression lLeft = VisitSource(val.Left);
            if (lLeft != val.Left || lRight != val.Right || lCondition != val.Condition)
                return new JoinExpression(val.Type, lLeft, lRight, lCondition, val.JoinType);
            return val;
        }

        public override Expression VisitSelect(SelectExpression val)
        {
            // With no marks lUsed stays null and no column survives, unless the select is
            // distinct, which keeps every column because dropping one would change which rows
            // count as equal.
            fUsed.TryGetValue(val.Alias, out HashSet<string> lUsed);
            var lColumns = new List<ColumnDeclaration>();
            foreach (ColumnDeclaration lDecl in val.Columns)
                if (val.Distinct || lUsed != null && lUsed.Contains(lDecl.Name))
                {
                    // Only the kept declarations are visited, so columns used only by dropped
                    // declarations are never marked in the source below.
                    Expression lExpr = Visit(lDecl.Expression);
                    lColumns.Add(lExpr == lDecl.Expression ? lDecl : new ColumnDeclaration(lDecl.Name, lExpr));
                }
            // Every clause that may read the source's columns is visited before the source itself,
            // for the same reason as the columns.
            Expression lTake = Visit(val.Take);
            Expression lSkip = Visit(val.Skip);
            var lGroupBy = VisitExpressionList(val.GroupBy);
            var lOrderBy = VisitOrderBy(val.OrderBy);
            Expression lWhere = Visit(val.Where);
            Expression lFrom = VisitSource(val.From);
            // The marks of this alias are spent; a later select with the same alias starts with
            // none.
            fUsed.Remove(val.Alias);
            // Unchanged declarations were reused at 107, so an untouched select comes back as the
            // same object.
            if (!lColumns.SequenceEqual(val.Columns) || lTake != val.Take || lSkip != val.Skip || lGroupBy != val.GroupBy
                || lOrderBy != val.OrderBy || lWhere != val.Where || lFrom != val.From)
                return new SelectExpression(val.Type, val.Alias, lColumns, lFrom, lWhere, val.Parameters, lOrderBy, lGroupBy, val.Distinct, lSkip, lTake);
            return val;
        }
    }

    /// <summary>
    /// Removes the selects that only pass their source's columns on, then merges a select with the select it reads where that keeps the meaning.
    /// </summary>
    internal class RedundantSubqueryRemover : ExpressionVisitor
    {
        /// <summary>
        /// Two passes: first the redundant selects are removed, then SubqueryMerger folds the
        /// remaining selects into the selects that read them.
        /// </summary>
        public static Expression Remove(Expression anExpression) => 
            new SubqueryMerger().Visit(new RedundantSubqueryRemover().Visit(anExpression));

        /// <summary>
        /// Each column just repeats a source column under the same name, as x = t.x; the alias of
        /// the referenced column is not checked.
        /// </summary>
        static bool IsSimpleProjection(SelectExpression aSelect) => 
            aSelect.Columns.All(d => d.Expression is ColumnExpression c && c.Name == d.Name);

        /// <summary>
        /// Column i of the outer select refers to the inner select's column i by name, with any
        /// outer name: outer (a = t.x, b = t.y) over inner (x, y) qualifies.
        /// </summary>
        static bool IsNameMapProjection(SelectExpression aSelect) => 
            aSelect.From is SelectExpression lFrom && lFrom.Columns.Count == aSelect.Columns.Count
            && aSelect.Columns.Select((d, i) => d.Expression is ColumnExpression c && c.Name == lFrom.Columns[i].Name).All(b => b);

        /// <summary>
        /// A select is redundant when it only passes columns through and has no clause of its own
        /// that could filter, limit, order or group rows.
        /// </summary>
        static bool IsRedundant(SelectExpression aSelect) => 
            (IsSimpleProjection(aSelect) || IsNameMapProjection(aSelect)) && !aSelect.Distinct && aSelect.Take == null && aSelect.Skip == null
            && aSelect.Where == null && !HasItems(aSelect.OrderBy) && !HasItems(aSelect.GroupBy);

        /// <summary>
        /// Only the source and the operands of its joins are searched; a select nested deeper is
        /// handled when the visit reaches that select itself.
        /// </summary>
        static void GatherRedundant(Expression aSource, List<SelectExpression> aList)
        {
            if (aSource is JoinExpression lJoin)
            {
                GatherRedundant(lJoin.Left, aList);
                GatherRedundant(lJoin.Right, aList);
            }
            else if (aSource is SelectExpression lSelect && IsRedundant(lSelect))
                aList.Add(lSelect);
        }

        public override Expression VisitSelect(SelectExpression val)
        {
            // Children first, so redundant selects are removed from the innermost outward.
            val = (SelectExpression)base.VisitSelect(val);
            var lRedundant = new List<SelectExpression>();
            GatherRedundant(val.From, lRedundant);
            return lRedundant.Count > 0 ? SubqueryRemover.Remove(val, lRedundant) : val;
        }

        public override Expression VisitProjection(ProjectionExpression val)
        {
            val = (ProjectionExpression)base.VisitProjection(val);
            // The projection's own select is removed only when it reads another select, so
            // something is left to take its place; a select over a table is kept.
            if (val.Select.From is SelectExpression && IsRedundant(val.Select))
                val = SubqueryRemover.Remove(val, new[] { val.Select });
            return val;
        }

        class SubqueryMerger : ExpressionVisitor
        {
            /// <summary>
            /// True only until the first select is entered, which makes that outermost select the
            /// only one seen as top level.
            /// </summary>
            bool fIsTopLevel = true;

            /// <summary>
            /// Follows joins down their left operand; gives null when the leftmost source is a
            /// table.
            /// </summary>
            static SelectExpression LeftMostSelect(Expression aSource) => 
                aSource is JoinExpression lJoin ? LeftMostSelect(lJoin.Left) : aSource as SelectExpression;

            static bool CanMerge(SelectExpression aSelect, SelectExpression aFrom, bool aIsTopLevel)
            {
                // The inner select may only pass columns or constants through, so its expressions
                // can be copied into the outer select without repeating work, and it must not
                // group.
                if (!aFrom.Columns.All(c => c.Expression is ColumnExpression || c.Expression is ConstantExpression) || HasItems(aFrom.GroupBy))
                    return false;
                bool lOrderBy = HasItems(aSelect.OrderBy);
                bool lGroupBy = HasItems(aSelect.GroupBy);
                bool lAggregates = AggregateChecker.HasAggregates(aSelect);
                bool lJoin = aSelect.From is JoinExpression;
                // Refuses when both selects order, or when the inner one orders and the outer one
                // groups, aggregates or is distinct.
                if (lOrderBy && HasItems(aFrom.OrderBy) || HasItems(aFrom.OrderBy) && (lGroupBy || lAggregates || aSelect.Distinct))
                    return false;
                // a limit of the inner select must apply before the outer select filters, counts or limits
                bool lOuterWork = aSelect.Where != null || aSelect.Distinct || lAggregates || lGroupBy || lJoin;
                if (aFrom.Take != null && (lOuterWork || aSelect.Take != null || aSelect.Skip != null))
                    return false;
                // An inner skip also blocks an outer skip, because the merged select keeps only
                // one skip (see 205); an inner skip of 10 with an outer take of 5 merges into skip
                // 10, take 5.
                if (aFrom.Skip != null && (lOuterWork || aSelect.Skip != null))
                    return false;
                // An inner distinct only merges into a plain name-mapping outer select with no
                // limits, grouping, aggregates or join, and with an ordering only at top level.
                return !aFrom.Distinct || !(aSelect.Take != null || aSelect.Skip != null || !IsNameMapProjection(aSelect) || lGroupBy || lAggregates
                    || lOrderBy && !aIsTopLevel || lJoin);
            }

            public override Expression VisitSelect(SelectExpression val)
            {
                // The flag is cleared before the children are visited, so every nested select sees
                // false, and this select keeps the value it was entered with.
                bool lWasTopLevel = fIsTopLevel;
                fIsTopLevel = false;
                val = (SelectExpression)base.VisitSelect(val);
                // Merging makes the inner select's source the new source, which can expose another
                // select at the left, so the loop retries until no select is left there or
                // CanMerge refuses.
                for (SelectExpression lFrom = LeftMostSelect(val.From); lFrom != null && CanMerge(val, lFrom, lWasTopLevel); lFrom = LeftMostSelect(val.From))
                {
                    // The inner select is replaced by its source and the outer columns by the
                    // expressions it declared.
                    val = SubqueryRemover.Remove(val, new[] { lFrom });
                    // Both filters are kept: inner x > 1 and outer y < 2 become (x > 1) && (y <
                    // 2); the inner filter still names the same sources, which now sit under the
                    // outer select.
                    Expression lWhere = lFrom.Where == null ? val.Where : val.Where == null ? lFrom.Where : Expression.AndAlso(lFrom.Where, val.Where);
                    // The outer ordering wins if it has one, distinct holds if either was
                    // distinct, and skip and take come from whichever select had them; CanMerge
                    // ensures at most one of the two set each.
                    val = new SelectExpression(val.Type, val.Alias, val.Columns, val.From, lWhere, val.Parameters,
                        HasItems(val.OrderBy) ? val.OrderBy : lFrom.OrderBy, val.GroupBy, val.Distinct || lFrom.Distinct, val.Skip ?? lFrom.Skip, val.Take ?? lFrom.Take);
                }
                return val;
            }
        }
    }

    /// <summary>
    /// Replaces the given selects by their sources, and their columns by the expressions they declared.
    /// </summary>
    internal class SubqueryRemover : ExpressionVisitor
    {
        readonly HashSet<SelectExpression> fSelects;
        /// <summary>
        /// Per removed alias, each column name mapped to the expression it declared.
        /// </summary>
        readonly Dictionary<TableAlias, Dictionary<string, Expression>> fColumns;

        SubqueryRemover(IEnumerable<SelectExpression> aSelects)
        {
            fSelects = new HashSet<SelectExpression>(aSelects);
            // ToDictionary throws ArgumentException if two removed selects share an alias or one
            // declares a column name twice.
            fColumns = fSelects.ToDictionary(s => s.Alias, s => s.Columns.ToDictionary(c => c.Name, c => c.Expression));
        }

        public static T Remove<T>(T anExpression, IEnumerable<SelectExpression> aSelects) where T : Expression
        {
            var lRemover = new SubqueryRemover(aSelects);
            Expression lResult = lRemover.Visit(anExpression);
            // the parameters of a removed select go to the select that takes its place
            DataParameter[] lParameters = lRemover.fSelects.Select(s => s.Parameters).FirstOrDefault(p => p != null);
            var lProjection = lResult as ProjectionExpression;
            // The result must be a projection or a select, or the cast throws
            // InvalidCastException.
            SelectExpression lSelect = lProjection?.Select ?? (SelectExpression)lResult;
            if (lParameters != null && lSelect.Parameters == null)
            {
                lSelect = SetParameters(lSelect, lParameters);
                lResult = lProjection == null ? lSelect : new ProjectionExpression(lSelect, lProjection.Projector, lProjection.Aggregator);
            }
            return (T)lResult;
        }

        public static SelectExpression SetParameters(SelectExpression aSelect, DataParameter[] aParameters) => 
            new SelectExpression(aSelect.Type, aSelect.Alias, aSelect.Columns, aSelect.From, aSelect.Where, aParameters, aSelect.OrderBy, aSelect.GroupBy,
                aSelect.Distinct, aSelect.Skip, aSelect.Take);

        /// <summary>
        /// A removed select becomes its source, visited, so removed selects nested inside it are
        /// replaced as well.
        /// </summary>
        public override Expression VisitSelect(SelectExpression val) => 
            fSelects.Contains(val) ? Visit(val.From) : base.VisitSelect(val);

        /// <summary>
        /// The declared expression is visited again, so a column that points at another removed
        /// select is resolved through the whole chain.
        /// </summary>
        public override Expression VisitColumn(ColumnExpression val) => 
            fColumns.TryGetValue(val.Alias, out var lColumns) && lColumns.TryGetValue(val.Name, out Expression lExpr) ? Visit(lExpr) : val;
    }

    /// <summary>
    /// Turns the applies that only use the left side in their where into joins on that where (an outer apply without one: on 1 = 1).
    /// </summary>
    internal class CrossApplyRewriter : ExpressionVisitor
    {
        public static Expression Rewrite(Expression anExpression) => 
            new CrossApplyRewriter().Visit(anExpression);

        public override Expression VisitJoin(JoinExpression val)
        {
            // Children first, so nested applies are already rewritten.
            val = (JoinExpression)base.VisitJoin(val);
            if (val.JoinType != JoinType.CrossApply && val.JoinType != JoinType.OuterApply)
                return val;
            // A plain table cannot depend on the left side, so this becomes a cross join with no
            // condition; an outer apply over a table takes this path as well.
            if (val.Right is TableExpression)
                return new JoinExpression(val.Type, val.Left, val.Right, null, JoinType.CrossJoin);
            var lSelect = val.Right as SelectExpression;
            // Only a select without limits, distinct, grouping or aggregates can be joined once
            // instead of being run per left row.
            if (lSelect == null || lSelect.Take != null || lSelect.Skip != null || lSelect.Distinct || HasItems(lSelect.GroupBy) || AggregateChecker.HasAggregates(lSelect))
                return val;
            HashSet<TableAlias> lLeftAliases = DeclaredAliasGatherer.Gather(val.Left);
            // A copy without the where is searched, so only the where may refer to the left side;
            // a reference anywhere else keeps the apply.
            if (NodeGatherer<ColumnExpression>.Gather(lSelect.SetWhere(null)).Any(c => lLeftAliases.Contains(c.Alias)))
                return val;
            // The projection over the select's own sources supplies the select's new columns and,
            // as Projector, the condition used for the join.
            ProjectedColumns lColumns = ColumnProjector.Project(lSelect.Where, lSelect.Alias, DeclaredAliasGatherer.Gather(lSelect.From), lSelect.Columns);
            // The rebuilt select drops the where, which has become the join condition; its
            // grouping, distinct and limits were already checked to be empty.
            lSelect = new SelectExpression(lSelect.Type, lSelect.Alias, lColumns.Columns, lSelect.From, null, lSelect.Parameters, lSelect.OrderBy);
            // An outer apply becomes a left outer join; a cross apply becomes an inner join on the
            // condition, or a cross join when there is none.
            JoinType lJoinType = val.JoinType == JoinType.OuterApply ? JoinType.LeftOuter : lColumns.Projector == null ? JoinType.CrossJoin : JoinType.InnerJoin;
            // A left outer join cannot go without a condition, so 1 = 1 stands in when the where
            // gave none.
            return new JoinExpression(val.Type, val.Left, lSelect, lColumns.Projector ?? (lJoinType == JoinType.LeftOuter ? Expression.Equal(Expression.Constant(1), Expression.Constant(1)) : null), lJoinType);
        }
    }

    /// <summary>
    /// Moves the orderings out to the outermost select (and to the selects that take or skip rows), through the columns of the selects between.
    /// </summary>
    internal class OrderByRewriter : ExpressionVisitor
    {
        /// <summary>
        /// Orderings collected from the selects visited so far, waiting to be placed on a select
        /// further out; null when there are none.
        /// </summary>
        List<OrderExpression> fGathered;
        bool fIsOuterMost = true;

        public static Expression Rewrite(Expression anExpression) => 
            new OrderByRewriter().Visit(anExpression);

        /// <summary>
        /// The new orderings go first; orderings over the same column (same alias and name) keep
        /// only the first one, so prepending [a DESC] to [a ASC] gives [a DESC], and other
        /// orderings are grouped by the ordering object itself.
        /// </summary>
        void Prepend(IList<OrderExpression> anOrderings)
        {
            if (anOrderings == null)
                return;
            fGathered = anOrderings.Concat(fGathered ?? Enumerable.Empty<OrderExpression>())
                .GroupBy(o => o.Expression is ColumnExpression c ? (object)(c.Alias, c.Name) : o).Select(g => g.First()).ToList();
        }

        public override Expression Visit(Expression val)
        {
            // A subquery starts with no orderings and the outer ones are restored after it, so its
            // orderings never leak into the select that contains it.
            if (!(val is SubqueryExpression))
                return base.Visit(val);
            List<OrderExpression> lSave = fGathered;
            fGathered = null;
            Expression lResult = base.Visit(val);
            fGathered = lSave;
            return lResult;
        }

        public override Expression VisitJoin(JoinExpression val)
        {
            Expression lLeft = VisitSource(val.Left);
            // The left side's orderings are held aside while the right side is visited alone, then
            // put in front of the right side's, so the left ones take precedence.
            List<OrderExpression> lLeftOrderings = fGathered;
            fGathered = null;
            Expression lRight = VisitSource(val.Right);
            Prepend(lLeftOrderings);
            Expression lCondition = Visit(val.Condition);
            if (lLeft != val.Left || lRight != val.Right || lCondition != val.Condition)
                return new JoinExpression(val.Type, lLeft, lRight, lCondition, val.JoinType);
            return val;
        }

        public override Expression VisitSelect(SelectExpression val)
        {
            bool lIsOuterMost = fIsOuterMost;
            // Cleared while the children are visited, so only this select can count as outermost;
            // restored afterwards for its siblings.
            fIsOuterMost = false;
            val = (SelectExpression)base.VisitSelect(val);
            fIsOuterMost = lIsOuterMost;

            bool lGroupBy = HasItems(val.GroupBy);
            // Only the outermost select and selects that take or skip rows keep an ordering at
            // all.
            bool lCanHaveOrderBy = lIsOuterMost || val.Take != null || val.Skip != null;
            bool lCanReceive = lCanHaveOrderBy && !lGroupBy && !val.Distinct && !AggregateChecker.HasAggregates(val);
            if (HasItems(val.OrderBy))
                Prepend(val.OrderBy);
            // A select that can take orderings gets the whole gathered list; one that may order
            // but groups or is distinct keeps its own; any other select loses its ordering, which
            // travels on through Rebind.
            IEnumerable<OrderExpression> lOrderBy = lCanReceive ? fGathered : lCanHaveOrderBy ? val.OrderBy : null;
            ReadOnlyCollection<ColumnDeclaration> lColumns = val.Columns;
            List<OrderExpression> lGathered = fGathered;
            fGathered = null;
            // The gathered orderings go on outward only through a select that does not group and
            // is not distinct; the outermost select has nowhere to pass them.
            if (lGathered != null && !lIsOuterMost && !lGroupBy && !val.Distinct)
                Prepend(Rebind(lGathered, val, ref lColumns));
            // Using the gathered list always gives a new list, so such a select is always rebuilt.
            if (lOrderBy != val.OrderBy || lColumns != val.Columns)
                return new SelectExpression(val.Type, val.Alias, lColumns, val.From, val.Where, val.Parameters, lOrderBy, val.GroupBy, val.Distinct, val.Skip, val.Take);
            return val;
        }

        /// <summary>
        /// The orderings over the columns of aSelect (declared when missing), for the select around it.
        /// </summary>
        static List<OrderExpression> Rebind(List<OrderExpression> anOrderings, SelectExpression aSelect, ref ReadOnlyCollection<ColumnDeclaration> aColumns)
        {
            // The aliases this select reads directly; a column ordering over any other alias
            // cannot be expressed through its columns.
            HashSet<TableAlias> lAliases = DeclaredAliasGatherer.Gather(aSelect.From);
            var lColumns = new List<ColumnDeclaration>(aColumns);
            var lResult = new List<OrderExpression>();
            foreach (OrderExpression lOrder in anOrderings)
            {
                var lColumn = lOrder.Expression as ColumnExpression;
                // Such orderings are dropped here; orderings over computed expressions are always
                // carried.
                if (lColumn != null && !lAliases.Contains(lColumn.Alias))
                    continue;
                // An existing declaration is reused when it holds the same expression object or
                // the same column.
                ColumnDeclaration lDecl = lColumns.FirstOrDefault(d => d.Expression == lOrder.Expression
                    || lColumn != null && d.Expression is ColumnExpression c && c.Alias == lColumn.Alias && c.Name == lColumn.Name);
                if (lDecl == null)
                    lColumns.Add(lDecl = new ColumnDeclaration(ColumnProjector.UniqueName(lColumns, lColumn?.Name ?? "c" + lColumns.Count), lOrder.Expression));
                // The ordering now reads this select's column, so the select around it can use it.
                lResult.Add(new OrderExpression(lOrder.OrderType, new ColumnExpression(lOrder.Expression.Type, aSelect.Alias, lDecl.Name)));
            }
            // The collection is replaced only when columns were added, so the caller's reference
            // check sees no change otherwise.
            if (lColumns.Count != aColumns.Count)
                aColumns = lColumns.AsReadOnly();
            return lResult;
        }
    }

    /// <summary>
    /// Sends the values of a query as named parameters: constants that are not numbers, and (for a query run per row) the outer row's columns.
    /// </summary>
    internal class Parameterizer : ExpressionVisitor
    {
        /// <summary>
        /// Keyed by the constant's value or by (alias, name) for an outer column, so a repeated
        /// value or column shares one parameter: "x" used twice becomes p0 both times.
        /// </summary>
        readonly Dictionary<object, NamedValueExpression> fValues = new Dictionary<object, NamedValueExpression>();
        /// <summary>
        /// The alias of the outer row for a query run per row; when null, no column becomes a
        /// parameter.
        /// </summary>
        TableAlias fOuterAlias;

        public static Expression Parameterize(Expression anExpression, TableAlias anOuterAlias = null) => 
            new Parameterizer { fOuterAlias = anOuterAlias }.Visit(anExpression);

        NamedValueExpression GetNamedValue(object aKey, Expression aValue)
        {
            if (!fValues.TryGetValue(aKey, out NamedValueExpression lResult))
                fValues.Add(aKey, lResult = new NamedValueExpression("p" + fValues.Count, aValue));
            return lResult;
        }

        public override Expression VisitProjection(ProjectionExpression val)
        {
            // the projector runs on the client
            var lSelect = (SelectExpression)Visit(val.Select);
            return lSelect == val.Select ? val : new ProjectionExpression(lSelect, val.Projector, val.Aggregator);
        }

        public override Expression VisitConstant(ConstantExpression val)
        {
            // A null constant stays in the query as it is.
            if (val.Value == null)
                return val;
            TypeCode lCode = Type.GetTypeCode(val.Value.GetType());
            // TypeCode Boolean through Decimal covers bool, char and all numeric types; excluding
            // Char leaves bools and numbers inline. Enums report their underlying type's code, so
            // they stay inline too, while strings, DateTime, chars and other objects become
            // parameters.
            return lCode >= TypeCode.Boolean && lCode <= TypeCode.Decimal && lCode != TypeCode.Char ? val : GetNamedValue(val.Value, val);
        }

        public override Expression VisitColumn(ColumnExpression val) => 
            fOuterAlias != null && val.Alias == fOuterAlias ? GetNamedValue((val.Alias, val.Name), val) : val;
    }

    /// <summary>
    /// Lists the named values of a tree, one per name, in the order they are first met.
    /// </summary>
    internal class NamedValueGatherer : ExpressionVisitor
    {
        readonly List<NamedValueExpression> fValues = new List<NamedValueExpression>();

        public static ReadOnlyCollection<NamedValueExpression> Gather(Expression anExpression)
        {
            var lGatherer = new NamedValueGatherer();
            lGatherer.Visit(anExpression);
            return lGatherer.fValues.AsReadOnly();
        }

        public override Expression VisitNamedValue(NamedValueExpression val)
        {
            // A later value with a name already listed is skipped, so the first object with each
            // name is the one kept.
            if (!fValues.Any(v => v.Name == val.Name))
                fValues.Add(val);
            return val;
        }
    }

    /// <summary>
    /// Returns the first constant met whose value is an IQueryable, in visit order, or null when
    /// there is none.
    /// </summary>
    internal class RootQueryableFinder : ExpressionVisitor
    {
        Expression fRoot;

        public static Expression Find(Expression anExpression)
        {
            var lFinder = new RootQueryableFinder();
            lFinder.Visit(anExpression);
            return lFinder.fRoot;
        }

        public override Expression VisitConstant(ConstantExpression val)
        {
            if (fRoot == null && val.Value is IQueryable)
                fRoot = val;
            return val;
        }
    }

    /// <summary>
    /// Moves every column reference from any of the old aliases to the new alias, keeping its name
    /// and type; other columns are left as they are.
    /// </summary>
    internal class ColumnMapper : ExpressionVisitor
    {
        HashSet<TableAlias> fOldAliases;
        TableAlias fNewAlias;

        public static Expression Map(IEnumerable<TableAlias> anOldAliases, TableAlias aNewAlias, Expression anExpression) => 
            new ColumnMapper { fOldAliases = new HashSet<TableAlias>(anOldAliases), fNewAlias = aNewAlias }.Visit(anExpression);

        public override Expression VisitColumn(ColumnExpression val) => 
            fOldAliases.Contains(val.Alias) ? new ColumnExpression(val.Type, fNewAlias, val.Name) : val;
    }

    /// <summary>
    /// The aliases a source declares: its tables and selects, through joins, not inside selects.
    /// </summary>
    internal class DeclaredAliasGatherer : ExpressionVisitor
    {
        readonly HashSet<TableAlias> fAliases = new HashSet<TableAlias>();

        public static HashSet<TableAlias> Gather(Expression aSource)
        {
            var lGatherer = new DeclaredAliasGatherer();
            lGatherer.Visit(aSource);
            return lGatherer.fAliases;
        }

        public override Expression VisitSelect(SelectExpression val)
        {
            // The select's inner sources are not entered, since they are declared inside it; a
            // select passed in directly gives just its own alias.
            fAliases.Add(val.Alias);
            return val;
        }

        public override Expression VisitTable(TableExpression val)
        {
            fAliases.Add(val.Alias);
            return val;
        }
    }

    /// <summary>
    /// Whether a select computes aggregates itself (its subqueries don't count).
    /// </summary>
    internal class AggregateChecker : ExpressionVisitor
    {
        bool fFound;

        /// <summary>
        /// Only the where and the columns are searched; grouping and ordering expressions are not.
        /// </summary>
        public static bool HasAggregates(SelectExpression aSelect)
        {
            var lChecker = new AggregateChecker();
            lChecker.Visit(aSelect.Where);
            foreach (ColumnDeclaration lDecl in aSelect.Columns)
                lChecker.Visit(lDecl.Expression);
            return lChecker.fFound;
        }

        public override Expression VisitAggregate(AggregateExpression val)
        {
            fFound = true;
            return val;
        }

        /// <summary>
        /// Nested selects are not entered, so an aggregate inside a subquery does not count for
        /// this select.
        /// </summary>
        public override Expression VisitSelect(SelectExpression val) => 
            val;
    }

    /// <summary>
    /// Collects every node of type T in a tree, the root included, each added before its children
    /// are visited.
    /// </summary>
    internal class NodeGatherer<T> : ExpressionVisitor where T : Expression
    {
        readonly List<T> fNodes = new List<T>();

        public static List<T> Gather(Expression anExpression)
        {
            var lGatherer = new NodeGatherer<T>();
            lGatherer.Visit(anExpression);
            return lGatherer.fNodes;
        }

        public override Expression Visit(Expression val)
        {
            if (val is T lNode)
                fNodes.Add(lNode);
            return base.Visit(val);
        }
    }
}
