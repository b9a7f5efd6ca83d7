/*
 * Turns a LINQ expression tree over remote tables into projection, select, join and aggregate
 * nodes. Bind visits the whole tree. Each Queryable or Enumerable call first binds its source
 * through VisitSequence into a ProjectionExpression, then maps its lambdas' parameters to that
 * source's projector in fMap and binds their bodies. NewProjection then wraps the result in a new
 * select, and ColumnProjector splits the projector into declared columns and an expression over
 * them. Binding shares state across calls: fMap, fGroupByMap linking group element queries to
 * their grouping select, pending ThenBy orderings, and fRoot, which decides whether an aggregate
 * gets its own projection or becomes a subquery.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using BranoMex.DataAbstract.Server;

namespace BranoMex.DataAbstract.Linq
{
    /// <summary>
    /// Turns the Queryable and Enumerable calls of a query into projections over selects of the remote tables.
    /// </summary>
    internal class QueryBinder : ExpressionVisitor
    {
        /// <summary>
        /// What an aggregate over a group's elements needs: the alias of the select that groups,
        /// and the element bound against the grouping source rather than against the second,
        /// correlated copy.
        /// </summary>
        class GroupByInfo
        {
            public TableAlias Alias;
            public Expression Element;
        }

        /// <summary>
        /// Lambda parameter to the expression it stands for, usually a source projector.
        /// VisitParameter substitutes through it, so parameter references in a lambda body turn
        /// into column expressions. Entries are never removed.
        /// </summary>
        readonly Dictionary<ParameterExpression, Expression> fMap = new Dictionary<ParameterExpression, Expression>();
        /// <summary>
        /// Keyed by reference to a group's element query, and for a plain GroupBy also to the
        /// Grouping's rewritten element argument, so BindAggregate can recognise an aggregate over
        /// a group.
        /// </summary>
        readonly Dictionary<Expression, GroupByInfo> fGroupByMap = new Dictionary<Expression, GroupByInfo>();
        /// <summary>
        /// ThenBy orderings met on the way down, outermost first, with their lambdas still unbound;
        /// BindOrderBy takes and clears them.
        /// </summary>
        List<OrderExpression> fThenBys;
        /// <summary>
        /// Element query of the GroupBy whose result selector is being bound; an aggregate over it
        /// becomes a bare aggregate column of the grouping select.
        /// </summary>
        Expression fCurrentGroupElement;
        /// <summary>
        /// The outermost call. A call equal to it is the query's last operator, so an aggregate,
        /// Any, All or Contains there returns rows with a Single aggregator instead of a subquery.
        /// </summary>
        Expression fRoot;

        /// <summary>
        /// Uses a fresh binder per query, so the maps start empty. fRoot is set before visiting so
        /// that the comparisons in VisitMethodCall see it.
        /// </summary>
        public static Expression Bind(IRemoteTable aTable, Expression anExpression) => 
            new QueryBinder { fRoot = anExpression }.Visit(anExpression);

        /// <summary>
        /// Queryable passes lambdas wrapped in Quote nodes, and any number of them are stripped.
        /// Anything left that is not a lambda fails the cast.
        /// </summary>
        static LambdaExpression GetLambda(Expression anExpression)
        {
            while (anExpression.NodeType == ExpressionType.Quote)
                anExpression = ((UnaryExpression)anExpression).Operand;
            return (LambdaExpression)anExpression;
        }

        /// <summary>
        /// Builds aRows =&gt; Enumerable.aMethod&lt;T&gt;(aRows); for "Single" over int that is
        /// aRows =&gt; Enumerable.Single&lt;int&gt;(aRows), which collapses the rows read into one
        /// value.
        /// </summary>
        static LambdaExpression Aggregator(string aMethod, Type anElementType)
        {
            var lRows = Expression.Parameter(typeof(IEnumerable<>).MakeGenericType(anElementType), "aRows");
            return Expression.Lambda(Expression.Call(typeof(Enumerable), aMethod, new[] { anElementType }, lRows), lRows);
        }

        /// <summary>
        /// Matches only the Grouping&lt;,&gt; below, as BindGroupBy builds it with Expression.New.
        /// </summary>
        static bool IsGrouping(Expression anExpression) => 
            anExpression.Type.IsGenericType && anExpression.Type.GetGenericTypeDefinition() == typeof(Grouping<,>);

        /// <summary>
        /// Binds parameters to arguments by position, then visits the body so that their references
        /// resolve through VisitParameter. The mappings stay in fMap afterwards.
        /// </summary>
        Expression BindLambda(LambdaExpression aLambda, params Expression[] anArguments)
        {
            for (int i = 0; i < anArguments.Length; i++)
                fMap[aLambda.Parameters[i]] = anArguments[i];
            return Visit(aLambda.Body);
        }

        /// <summary>
        /// A GroupBy without a result selector binds to new Grouping(key, elementQuery), and a
        /// sequence operator over it works on the element query. Any source that does not bind to a
        /// projection, such as a local list, throws.
        /// </summary>
        ProjectionExpression VisitSequence(Expression aSource)
        {
            Expression lResult = Visit(aSource);
            if (lResult is NewExpression lNew && IsGrouping(lNew))
                lResult = lNew.Arguments[1];
            return lResult as ProjectionExpression ?? throw new LinqException("The expression '" + aSource + "' is not a query of a remote table");
        }

        /// <summary>
        /// A new select over aFrom that declares the columns aProjector needs.
        /// </summary>
        static ProjectionExpression NewProjection(Expression aProjector, Expression aFrom, Expression aWhere = null, IEnumerable<OrderExpression> anOrderBy = null,
            IEnumerable<Expression> aGroupBy = null, bool aDistinct = false, Expression aSkip = null, Expression aTake = null, LambdaExpression anAggregator = null)
        {
            // A fresh alias for each select. DeclaredAliasGatherer gives the aliases aFrom
            // declares, so their columns become declarations of the new select while the projector
            // is rewritten to refer to the new alias; with aDistinct, computed values are declared
            // as columns too, so DISTINCT covers them.
            var lAlias = new TableAlias();
            ProjectedColumns lColumns = ColumnProjector.Project(aProjector, lAlias, DeclaredAliasGatherer.Gather(aFrom), aComputed: aDistinct);
            return new ProjectionExpression(new SelectExpression(typeof(void), lAlias, lColumns.Columns, aFrom, aWhere, null, anOrderBy, aGroupBy, aDistinct, aSkip, aTake),
                lColumns.Projector, anAggregator);
        }

        /// <summary>
        /// Uses two aliases: one for the table, one for the select over it. Column i takes its name
        /// from schema field i and its type from property i, so Properties and Schema.Fields must
        /// be in the same order. The projector is new T { P0 = select.F0, P1 = select.F1, ... }.
        /// </summary>
        static ProjectionExpression GetTableProjection(IRemoteTable aTable)
        {
            var lTableAlias = new TableAlias();
            var lSelectAlias = new TableAlias();
            var lColumns = new List<ColumnDeclaration>();
            var lBindings = new List<MemberBinding>();
            for (int i = 0; i < aTable.Properties.Length; i++)
            {
                string lName = aTable.Schema.Fields[i].Name;
                Type lType = aTable.Properties[i].PropertyType;
                lColumns.Add(new ColumnDeclaration(lName, new ColumnExpression(lType, lTableAlias, lName)));
                lBindings.Add(Expression.Bind(aTable.Properties[i], new ColumnExpression(lType, lSelectAlias, lName)));
            }
            return new ProjectionExpression(
                new SelectExpression(typeof(void), lSelectAlias, lColumns, new TableExpression(aTable.ElementType, lTableAlias, aTable.TableName), null, null),
                Expression.MemberInit(Expression.New(aTable.ElementType), lBindings));
        }

        /// <summary>
        /// A remote table becomes its table projection. An IQueryable whose provider is a remote
        /// table is a nested query: its expression is partly evaluated locally, as the provider's
        /// CanBeEvaluatedLocally allows, and bound in place. Other constants stay as they are.
        /// </summary>
        public override Expression VisitConstant(ConstantExpression val)
        {
            if (val.Value is IRemoteTable lTable)
                return GetTableProjection(lTable);
            if (val.Value is IQueryable lQuery && lQuery.Provider is IRemoteTable lProvider)
                return Visit(Evaluator.Eval(lQuery.Expression, lProvider.CanBeEvaluatedLocally));
            return val;
        }

        /// <summary>
        /// A parameter not in fMap, such as one of a lambda not being bound, is left unchanged.
        /// </summary>
        public override Expression VisitParameter(ParameterExpression val) => 
            fMap.TryGetValue(val, out Expression lResult) ? lResult : val;

        public override Expression VisitMemberAccess(MemberExpression val) => 
            BindMember(Visit(val.Expression), val.Member);

        /// <summary>
        /// Folds a member access over a built value into the value assigned to that member. After
        /// Select(t =&gt; new { A = t.Id }), a later x.A binds straight to the Id column. The Key
        /// of a Grouping is its first argument. Through an outer-joined value, a column comes back
        /// bare and anything else keeps the null test. All other sources stay a real member access.
        /// </summary>
        static Expression BindMember(Expression aSource, MemberInfo aMember)
        {
            switch (aSource)
            {
                case MemberInitExpression lInit:
                    var lBinding = lInit.Bindings.OfType<MemberAssignment>().FirstOrDefault(b => b.Member.Name == aMember.Name);
                    if (lBinding != null)
                        return lBinding.Expression;
                    break;
                case NewExpression lNew:
                    if (lNew.Members != null)
                    {
                        // Members are matched by name, so the position found picks the constructor
                        // argument.
                        int i = lNew.Members.ToList().FindIndex(m => m.Name == aMember.Name);
                        if (i >= 0)
                            return lNew.Arguments[i];
                    }
                    else if (IsGrouping(lNew) && aMember.Name == "Key")
                        return lNew.Arguments[0];
                    break;
                case OuterJoinedExpression lOuterJoined:
                    Expression lMember = BindMember(lOuterJoined.Expression, aMember);
                    return lMember is ColumnExpression ? lMember : new OuterJoinedExpression(lOuterJoined.Test, lMember);
            }
            return Expression.MakeMemberAccess(aSource, aMember);
        }

        public override Expression VisitMethodCall(MethodCallExpression val)
        {
            var lArgs = val.Arguments;
            if (val.Method.DeclaringType == typeof(ParameterizedRequest))
            {
                // The second argument must be a constant DataParameter array;
                // SubqueryRemover.SetParameters puts it on the bound source's select.
                ProjectionExpression lSource = VisitSequence(lArgs[0]);
                return new ProjectionExpression(SubqueryRemover.SetParameters(lSource.Select, (DataParameter[])((ConstantExpression)lArgs[1]).Value), lSource.Projector);
            }
            // list.Contains(x) on a local list
            if (val.Method.Name == "Contains" && lArgs.Count == 1 && val.Object is ConstantExpression lList && lList.Value is IEnumerable && !(lList.Value is string))
                return BindContains(val.Object, lArgs[0], false);
            // Any other method, such as a string method inside a predicate, keeps its call with
            // the arguments bound.
            if (val.Method.DeclaringType != typeof(Queryable) && val.Method.DeclaringType != typeof(Enumerable))
                return base.VisitMethodCall(val);

            // Compared by reference with the outermost call.
            bool lIsRoot = val == fRoot;
            switch (val.Method.Name)
            {
                case "Where":
                    return BindWhere(lArgs[0], GetLambda(lArgs[1]));
                case "Select":
                    ProjectionExpression lProjection = VisitSequence(lArgs[0]);
                    return NewProjection(BindLambda(GetLambda(lArgs[1]), lProjection.Projector), lProjection.Select);
                case "SelectMany":
                    return BindSelectMany(lArgs[0], GetLambda(lArgs[1]), lArgs.Count > 2 ? GetLambda(lArgs[2]) : null);
                case "Join":
                    return BindJoin(lArgs[0], lArgs[1], GetLambda(lArgs[2]), GetLambda(lArgs[3]), GetLambda(lArgs[4]));
                case "GroupJoin":
                    return BindGroupJoin(lArgs[0], lArgs[1], GetLambda(lArgs[2]), GetLambda(lArgs[3]), GetLambda(lArgs[4]));
                case "OrderBy":
                case "OrderByDescending":
                    return BindOrderBy(lArgs[0], GetLambda(lArgs[1]), val.Method.Name == "OrderBy" ? OrderType.Ascending : OrderType.Descending);
                case "ThenBy":
                case "ThenByDescending":
                    // gathered here, bound by the OrderBy below them
                    (fThenBys = fThenBys ?? new List<OrderExpression>()).Add(
                        new OrderExpression(val.Method.Name == "ThenBy" ? OrderType.Ascending : OrderType.Descending, GetLambda(lArgs[1])));
                    // For OrderBy(a).ThenBy(b).ThenBy(c), the ThenBy(c) call is visited first, so
                    // fThenBys holds [c, b] when OrderBy(a) is reached.
                    return Visit(lArgs[0]);
                case "GroupBy":
                    LambdaExpression lSecond = lArgs.Count > 2 ? GetLambda(lArgs[2]) : null;
                    // With four arguments the overload has a key, an element and a result
                    // selector.
                    if (lArgs.Count == 4)
                        return BindGroupBy(lArgs[0], GetLambda(lArgs[1]), lSecond, GetLambda(lArgs[3]));
                    // With three arguments, a two-parameter lambda (key, group) is a result
                    // selector and a one-parameter lambda is an element selector.
                    bool lIsResult = lSecond != null && lSecond.Parameters.Count == 2;
                    return BindGroupBy(lArgs[0], GetLambda(lArgs[1]), lIsResult ? null : lSecond, lIsResult ? lSecond : null);
                case "Count":
                case "LongCount":
                case "Min":
                case "Max":
                case "Sum":
                case "Average":
                    // LongCount joins Count; the other names must be AggregateType members for
                    // Enum.Parse.
                    return BindAggregate(lArgs[0], val.Method, lArgs.Count > 1 ? GetLambda(lArgs[1]) : null, lIsRoot);
                case "Distinct":
                    lProjection = VisitSequence(lArgs[0]);
                    return NewProjection(lProjection.Projector, lProjection.Select, aDistinct: true);
                case "Skip":
                    lProjection = VisitSequence(lArgs[0]);
                    // The count is visited, not evaluated, so Skip and Take keep it as an
                    // expression in the select.
                    return NewProjection(lProjection.Projector, lProjection.Select, aSkip: Visit(lArgs[1]));
                case "Take":
                    lProjection = VisitSequence(lArgs[0]);
                    return NewProjection(lProjection.Projector, lProjection.Select, aTake: Visit(lArgs[1]));
                case "First":
                case "FirstOrDefault":
                case "Single":
                case "SingleOrDefault":
                    lProjection = VisitSequence(lArgs[0]);
                    // An optional predicate becomes the where of the new select.
                    Expression lWhere = lArgs.Count > 1 ? BindLambda(GetLambda(lArgs[1]), lProjection.Projector) : null;
                    // First limits the select to one row. Single sets no limit, so its aggregator
                    // sees every row and Enumerable.Single can throw on more than one. The
                    // aggregator picks the row on the client.
                    return NewProjection(lProjection.Projector, lProjection.Select, lWhere,
                        aTake: val.Method.Name.StartsWith("First") ? Expression.Constant(1) : null,
                        anAggregator: Aggregator(val.Method.Name, lProjection.Projector.Type));
                case "Any":
                case "All":
                    return BindAnyAll(lArgs[0], val.Method, lArgs.Count > 1 ? GetLambda(lArgs[1]) : null, lIsRoot);
                case "Contains":
                    return BindContains(lArgs[0], lArgs[1], lIsRoot);
            }
            // Reached by every Queryable or Enumerable method not listed above.
            throw new LinqException("The method '" + val.Method.Name + "' is not supported");
        }

        Expression BindWhere(Expression aSource, LambdaExpression aPredicate)
        {
            ProjectionExpression lProjection = VisitSequence(aSource);
            // The predicate bound against the source projector becomes the new select's where; the
            // projector is unchanged.
            return NewProjection(lProjection.Projector, lProjection.Select, BindLambda(aPredicate, lProjection.Projector));
        }

        Expression BindSelectMany(Expression aSource, LambdaExpression aCollectionSelector, LambdaExpression aResultSelector)
        {
            ProjectionExpression lOuter = VisitSequence(aSource);
            // The collection selector's parameter is mapped before binding its body, so references
            // to the outer row inside the inner query become outer columns.
            fMap[aCollectionSelector.Parameters[0]] = lOuter.Projector;
            Expression lCollection = aCollectionSelector.Body;
            // Only the argument-less DefaultIfEmpty is unwrapped; an overload with a default value
            // is bound as a sequence and fails there.
            bool lDefaultIfEmpty = lCollection is MethodCallExpression lCall && lCall.Method.Name == "DefaultIfEmpty" && lCall.Arguments.Count == 1;
            if (lDefaultIfEmpty)
                lCollection = ((MethodCallExpression)lCollection).Arguments[0];
            ProjectionExpression lInner = VisitSequence(lCollection);
            // DefaultIfEmpty joins by an outer apply; else a plain table by a cross join, a query that uses the outer row by an apply (CrossApplyRewriter makes joins of most)
            JoinType lJoinType = lDefaultIfEmpty ? JoinType.OuterApply : lInner.Select.From is TableExpression ? JoinType.CrossJoin : JoinType.CrossApply;
            if (lJoinType == JoinType.OuterApply)
            {
                // a column that is NULL when no inner row matched
                string lTest = ColumnProjector.UniqueName(lInner.Select.Columns, "Test");
                // The constant 1 always sits in the inner select, so after the outer apply it is
                // NULL exactly when no inner row matched; UniqueName picks Test1 if Test is taken.
                SelectExpression lSelect = lInner.Select.AddColumn(new ColumnDeclaration(lTest, Expression.Constant(1, typeof(int?))));
                lInner = new ProjectionExpression(lSelect, new OuterJoinedExpression(new ColumnExpression(typeof(int?), lSelect.Alias, lTest), lInner.Projector));
            }
            var lJoin = new JoinExpression(typeof(void), lOuter.Select, lInner.Select, null, lJoinType);
            // Without a result selector, each row of the result is the inner element.
            Expression lResult = aResultSelector == null ? lInner.Projector : BindLambda(aResultSelector, lOuter.Projector, lInner.Projector);
            return NewProjection(lResult, lJoin);
        }

        Expression BindJoin(Expression anOuter, Expression anInner, LambdaExpression anOuterKey, LambdaExpression anInnerKey, LambdaExpression aResultSelector)
        {
            ProjectionExpression lOuter = VisitSequence(anOuter);
            ProjectionExpression lInner = VisitSequence(anInner);
            // Each key is bound against its own side's projector; the join condition is their
            // equality.
            Expression lOuterKey = BindLambda(anOuterKey, lOuter.Projector), lInnerKey = BindLambda(anInnerKey, lInner.Projector);
            var lJoin = new JoinExpression(typeof(void), lOuter.Select, lInner.Select, KeysEqual(lOuterKey, lInnerKey), JoinType.InnerJoin);
            return NewProjection(BindLambda(aResultSelector, lOuter.Projector, lInner.Projector), lJoin);
        }

        /// <summary>
        /// Two built keys compare member by member: new { a.X, a.Y } against new { b.X, b.Y } gives
        /// a.X == b.X &amp;&amp; a.Y == b.Y. A key built with no members makes Aggregate throw.
        /// </summary>
        static Expression KeysEqual(Expression aLeft, Expression aRight)
        {
            // a composite key is compared member by member
            return aLeft is NewExpression lLeftNew && aRight is NewExpression lRightNew
                ? lLeftNew.Arguments.Zip(lRightNew.Arguments, (a, b) => (Expression)Expression.Equal(a, b)).Aggregate(Expression.AndAlso)
                : Expression.Equal(aLeft, aRight);
        }

        Expression BindGroupJoin(Expression anOuter, Expression anInner, LambdaExpression anOuterKey, LambdaExpression anInnerKey, LambdaExpression aResultSelector)
        {
            // the group of an outer row is the inner query filtered on the keys; SelectMany(DefaultIfEmpty) over it makes a left outer join
            ProjectionExpression lOuter = VisitSequence(anOuter);
            // Mapped so that the outer key body, placed inside the built Where lambda, binds to
            // outer columns.
            fMap[anOuterKey.Parameters[0]] = lOuter.Projector;
            ParameterExpression lInnerRow = anInnerKey.Parameters[0];
            // Builds Enumerable.Where(anInner, innerRow => innerKey == outerKey) and binds it like
            // any Where; the result is a projection correlated with the outer row.
            Expression lGroup = Visit(Expression.Call(typeof(Enumerable), "Where", new[] { lInnerRow.Type }, anInner,
                Expression.Lambda(KeysEqual(anInnerKey.Body, anOuterKey.Body), lInnerRow)));
            // The select stays over the outer select only; each outer row's group is carried in
            // the projector as a nested query.
            return NewProjection(BindLambda(aResultSelector, lOuter.Projector, lGroup), lOuter.Select);
        }

        Expression BindOrderBy(Expression aSource, LambdaExpression aSelector, OrderType anOrderType)
        {
            // Takes the pending ThenBys and clears them before the source is visited, so ThenBys
            // belonging to an OrderBy deeper in the source are not mixed into them.
            List<OrderExpression> lThenBys = fThenBys;
            fThenBys = null;
            ProjectionExpression lProjection = VisitSequence(aSource);
            var lOrderings = new List<OrderExpression> { new OrderExpression(anOrderType, BindLambda(aSelector, lProjection.Projector)) };
            if (lThenBys != null)
                for (int i = lThenBys.Count - 1; i >= 0; i--)
                    lOrderings.Add(new OrderExpression(lThenBys[i].OrderType, BindLambda((LambdaExpression)lThenBys[i].Expression, lProjection.Projector)));
            return NewProjection(lProjection.Projector, lProjection.Select, null, lOrderings);
        }

        Expression BindGroupBy(Expression aSource, LambdaExpression aKeySelector, LambdaExpression anElementSelector, LambdaExpression aResultSelector)
        {
            ProjectionExpression lProjection = VisitSequence(aSource);
            Expression lKey = BindLambda(aKeySelector, lProjection.Projector);
            Expression lElement = anElementSelector == null ? lProjection.Projector : BindLambda(anElementSelector, lProjection.Projector);
            TableAlias lSourceAlias = lProjection.Select.Alias;
            // The key's columns over the source select become the GROUP BY expressions; with
            // aComputed a computed key such as t.Name.ToUpper() is grouped as a whole.
            IEnumerable<Expression> lGroupExprs = ColumnProjector.Project(lKey, lSourceAlias, new[] { lSourceAlias }, aComputed: true).Columns.Select(c => c.Expression);

            // the elements of a group: the source bound once more, filtered on its key being the group's key
            ProjectionExpression lBasis = VisitSequence(aSource);
            // The second binding gets new aliases, so its key columns are distinct from the
            // grouping key columns they are compared with.
            Expression lBasisKey = BindLambda(aKeySelector, lBasis.Projector);
            IEnumerable<Expression> lBasisGroupExprs = ColumnProjector.Project(lBasisKey, lBasis.Select.Alias, new[] { lBasis.Select.Alias }, aComputed: true).Columns.Select(c => c.Expression);
            Expression lCorrelation = null;
            // Pairs each element-side key column with its grouping column. One key column k gives
            // (b.k IS NULL AND s.k IS NULL) OR b.k = s.k, so NULL keys still fall into their
            // group; more pairs are joined with AND.
            foreach (var lPair in lBasisGroupExprs.Zip(lGroupExprs, (a, b) => new[] { a, b }))
            {
                Expression lEqual = Expression.OrElse(Expression.AndAlso(new IsNullExpression(lPair[0]), new IsNullExpression(lPair[1])), Expression.Equal(lPair[0], lPair[1]));
                lCorrelation = lCorrelation == null ? lEqual : Expression.AndAlso(lCorrelation, lEqual);
            }
            Expression lBasisElement = anElementSelector == null ? lBasis.Projector : BindLambda(anElementSelector, lBasis.Projector);
            ProjectionExpression lElementQuery = NewProjection(lBasisElement, lBasis.Select, lCorrelation);

            // The grouping select gets a new alias; Element is bound against the first binding of
            // the source, which that select groups.
            var lInfo = new GroupByInfo { Alias = new TableAlias(), Element = lElement };
            fGroupByMap[lElementQuery] = lInfo;
            Expression lResult;
            if (aResultSelector != null)
            {
                // Saved and restored so that a GroupBy nested in a result selector does not leave
                // its element query current.
                Expression lSaveGroupElement = fCurrentGroupElement;
                fCurrentGroupElement = lElementQuery;
                lResult = BindLambda(aResultSelector, lKey, lElementQuery);
                fCurrentGroupElement = lSaveGroupElement;
            }
            else
                lResult = Expression.New(typeof(Grouping<,>).MakeGenericType(lKey.Type, lBasisElement.Type).GetConstructors()[0], lKey, lElementQuery);

            // Projecting over the source alias makes the key columns and group aggregates columns
            // of the grouping select.
            ProjectedColumns lColumns = ColumnProjector.Project(lResult, lInfo.Alias, new[] { lSourceAlias }, aComputed: true);
            if (aResultSelector == null)
                fGroupByMap[((NewExpression)lColumns.Projector).Arguments[1]] = lInfo;
            return new ProjectionExpression(new SelectExpression(typeof(void), lInfo.Alias, lColumns.Columns, lProjection.Select, null, null, null, lGroupExprs),
                lColumns.Projector);
        }

        Expression BindAggregate(Expression aSource, MethodInfo aMethod, LambdaExpression anArgument, bool aIsRoot)
        {
            AggregateType lType = aMethod.Name == "LongCount" ? AggregateType.Count : (AggregateType)Enum.Parse(typeof(AggregateType), aMethod.Name);
            bool lIsCount = lType == AggregateType.Count;
            // Count(predicate) is rewritten as Where(predicate).Count(); the rewritten source is a
            // new projection, so the group lookup below is skipped.
            bool lWasPredicate = anArgument != null && lIsCount;
            if (lWasPredicate)
            {
                // Count(predicate) is Where(predicate).Count()
                aSource = Expression.Call(typeof(Enumerable), "Where", aMethod.GetGenericArguments(), aSource, anArgument);
                anArgument = null;
            }
            ProjectionExpression lProjection = VisitSequence(aSource);
            // A selector is bound against the source. Count takes no argument. Min, Max, Sum and
            // Average without a selector aggregate the element itself.
            Expression lArgument = anArgument != null ? BindLambda(anArgument, lProjection.Projector) : lIsCount ? null : lProjection.Projector;
            var lAlias = new TableAlias();
            // Declares one column "agg" over the source select.
            var lSelect = new SelectExpression(typeof(void), lAlias, new[] { new ColumnDeclaration("agg", new AggregateExpression(aMethod.ReturnType, lType, lArgument, false)) },
                lProjection.Select, null, null);
            // As the last operator, the rows read are collapsed by Single into the value.
            if (aIsRoot)
                return new ProjectionExpression(lSelect, new ColumnExpression(aMethod.ReturnType, lAlias, "agg"), Aggregator("Single", aMethod.ReturnType));

            var lSubquery = new ScalarExpression(aMethod.ReturnType, lSelect);
            // The source is a group's element query, such as g.Sum(x => x.Price) inside a GroupBy.
            if (!lWasPredicate && fGroupByMap.TryGetValue(lProjection, out GroupByInfo lInfo))
            {
                // over a group: the same aggregate of the group's element can be a column of the select that groups
                lArgument = anArgument != null ? BindLambda(anArgument, lInfo.Element) : lIsCount ? null : lInfo.Element;
                var lAggregate = new AggregateExpression(aMethod.ReturnType, lType, lArgument, false);
                // Inside that GroupBy's own result selector the aggregate is a bare column of the
                // grouping select; elsewhere the node carries both that aggregate and the
                // correlated subquery.
                if (lProjection == fCurrentGroupElement)
                    return lAggregate;
                return new AggregateSubqueryExpression(lInfo.Alias, lAggregate, lSubquery);
            }
            return lSubquery;
        }

        Expression BindAnyAll(Expression aSource, MethodInfo aMethod, LambdaExpression aPredicate, bool aIsRoot)
        {
            bool lIsAll = aMethod.Name == "All";
            // Any(p) becomes Where(p). All(p) becomes Where(!p), so All(x => x.Price > 0) asks
            // whether any row has !(x.Price > 0).
            if (aPredicate != null)
                aSource = Expression.Call(typeof(Enumerable), "Where", aMethod.GetGenericArguments(), aSource,
                    lIsAll ? Expression.Lambda(Expression.Not(aPredicate.Body), aPredicate.Parameters) : aPredicate);
            ProjectionExpression lProjection = VisitSequence(aSource);
            if (aIsRoot)
            {
                // a select needs a FROM: count the rows instead of EXISTS
                var lAlias = new TableAlias();
                var lSelect = new SelectExpression(typeof(void), lAlias,
                    new[] { new ColumnDeclaration("agg", new AggregateExpression(typeof(int), AggregateType.Count, null, false)) }, lProjection.Select, null, null);
                var lCount = new ColumnExpression(typeof(int), lAlias, "agg");
                // All holds when no row failed, so the count is 0; Any holds when the count is
                // above 0.
                return new ProjectionExpression(lSelect, lIsAll ? Expression.Equal(lCount, Expression.Constant(0)) : Expression.GreaterThan(lCount, Expression.Constant(0)),
                    Aggregator("Single", typeof(bool)));
            }
            Expression lExists = new ExistsExpression(lProjection.Select);
            // Below the root, Any is EXISTS over the filtered select and All is NOT EXISTS over
            // the negated filter.
            return lIsAll ? Expression.Not(lExists) : lExists;
        }

        Expression BindContains(Expression aSource, Expression aMatch, bool aIsRoot)
        {
            if (aSource is ConstantExpression lValues && !(lValues.Value is IQueryable))
                return new InExpression(Visit(aMatch), ((IEnumerable)lValues.Value).Cast<object>().Select(v => (Expression)Expression.Constant(v, aMatch.Type)));
            if (aIsRoot)
            {
                var lValue = Expression.Parameter(aMatch.Type, "aValue");
                // As the last operator, Contains(x) is rewritten to Any(v => v == x); fRoot is set
                // to the new call so BindAnyAll treats it as the root.
                return Visit(fRoot = Expression.Call(typeof(Enumerable), "Any", new[] { aMatch.Type }, aSource,
                    Expression.Lambda(Expression.Equal(lValue, aMatch), lValue)));
            }
            // Below the root, the match is tested with IN against the bound sequence's select.
            return new InExpression(Visit(aMatch), VisitSequence(aSource).Select);
        }
    }

    /// <summary>
    /// Splits an expression into the columns a new select declares (what the server computes) and the expression over those columns.
    /// </summary>
    internal class ColumnProjector : ExpressionVisitor
    {
        /// <summary>
        /// Expressions the Nominator marked; only these are replaced by columns.
        /// </summary>
        readonly HashSet<Expression> fCandidates = new HashSet<Expression>();
        /// <summary>
        /// Aliases of the selects the new select reads from; a column with another alias belongs to
        /// an outer query and is left alone.
        /// </summary>
        HashSet<TableAlias> fExisting;
        TableAlias fNewAlias;
        /// <summary>
        /// Declarations gathered so far, seeded from aColumns; the new columns are appended.
        /// </summary>
        List<ColumnDeclaration> fColumns;

        public static ProjectedColumns Project(Expression anExpression, TableAlias aNewAlias, IEnumerable<TableAlias> anExisting,
            IEnumerable<ColumnDeclaration> aColumns = null, bool aComputed = false)
        {
            var lProjector = new ColumnProjector
            {
                fExisting = new HashSet<TableAlias>(anExisting),
                fNewAlias = aNewAlias,
                fColumns = new List<ColumnDeclaration>(aColumns ?? new ColumnDeclaration[0])
            };
            // Nominates first, then rewrites, so the rewrite knows which largest subtrees can be
            // columns.
            new Nominator(lProjector.fCandidates, aComputed).Visit(anExpression);
            Expression lProjected = lProjector.Visit(anExpression);
            return new ProjectedColumns(lProjected, lProjector.fColumns.AsReadOnly());
        }

        public static string UniqueName(IEnumerable<ColumnDeclaration> aColumns, string aName)
        {
            string lName = aName;
            // Compared case-insensitively, and the counter is appended to the base name: with Test
            // and Test1 taken, the result is Test2.
            for (int i = 1; aColumns.Any(c => string.Equals(c.Name, lName, StringComparison.OrdinalIgnoreCase)); i++)
                lName = aName + i;
            return lName;
        }

        public override Expression Visit(Expression val)
        {
            // a computed value over the columns of an inner query stays there
            if (val == null || !fCandidates.Contains(val) || Nominator.IsComputed(val) && NodeGatherer<ColumnExpression>.Gather(val).Any(c => !fExisting.Contains(c.Alias)))
                return base.Visit(val);
            string lName;
            if (val is ColumnExpression lColumn)
            {
                if (!fExisting.Contains(lColumn.Alias))
                    return lColumn; // a column of an outer query
                // A source column already declared is reused, so two uses of t.Name share one
                // declaration.
                ColumnDeclaration lDecl = fColumns.FirstOrDefault(d => d.Expression is ColumnExpression c && c.Alias == lColumn.Alias && c.Name == lColumn.Name);
                if (lDecl != null)
                    return new ColumnExpression(lColumn.Type, fNewAlias, lDecl.Name);
                lName = UniqueName(fColumns, lColumn.Name);
            }
            else
                lName = UniqueName(fColumns, "c" + fColumns.Count);
            fColumns.Add(new ColumnDeclaration(lName, val));
            // The candidate is replaced by a column of the new select with the same type.
            return new ColumnExpression(val.Type, fNewAlias, lName);
        }

        /// <summary>
        /// Finds the largest sub-expressions that can be columns: columns, aggregates and subqueries; where aComputed,
        /// also the values QueryFormatter writes over them (arithmetic, a string's Length, its methods that give a string).
        /// </summary>
        class Nominator : ExpressionVisitor
        {
            /// <summary>
            /// The candidate set shared with the ColumnProjector that created this Nominator.
            /// </summary>
            readonly HashSet<Expression> fCandidates;
            readonly bool fComputed;
            /// <summary>
            /// Set when a node cannot be inside a column; it stays set up the tree, so no ancestor
            /// of such a node is nominated.
            /// </summary>
            bool fBlocked;

            public Nominator(HashSet<Expression> aCandidates, bool aComputed)
            {
                fCandidates = aCandidates;
                fComputed = aComputed;
            }

            /// <summary>
            /// Arithmetic counts only with no operator method or with a string or decimal one; a
            /// string's Length; Substring, or Trim, TrimStart, TrimEnd, ToLower and ToUpper called
            /// without arguments.
            /// </summary>
            public static bool IsComputed(Expression anExpression)
            {
                switch (anExpression)
                {
                    case BinaryExpression lBinary:
                        return (lBinary.NodeType == ExpressionType.Add || lBinary.NodeType == ExpressionType.Subtract || lBinary.NodeType == ExpressionType.Multiply
                            || lBinary.NodeType == ExpressionType.Divide) && (lBinary.Method == null || lBinary.Method.DeclaringType == typeof(string) || lBinary.Method.DeclaringType == typeof(decimal));
                    case MemberExpression lMember:
                        return lMember.Member.DeclaringType == typeof(string) && lMember.Member.Name == "Length";
                    case MethodCallExpression lCall:
                        return lCall.Method.DeclaringType == typeof(string) && (lCall.Method.Name == "Substring"
                            || lCall.Arguments.Count == 0 && new[] { "Trim", "TrimStart", "TrimEnd", "ToLower", "ToUpper" }.Contains(lCall.Method.Name));
                }
                return false;
            }

            public override Expression Visit(Expression val)
            {
                if (val == null)
                    return null;
                // Saved and reset so that each node is judged only on its own children.
                bool lSaveBlocked = fBlocked;
                fBlocked = false;
                bool lIsSubquery = val is SubqueryExpression || val is AggregateSubqueryExpression;
                // A subquery is not descended into; it is nominated whole.
                if (!lIsSubquery)
                    base.Visit(val);
                if (!fBlocked)
                {
                    // Children are visited first, so a parent is considered only when none of its
                    // children blocked.
                    if (lIsSubquery || val is ColumnExpression || val is AggregateExpression || fComputed && IsComputed(val))
                        fCandidates.Add(val);
                    else if (!fComputed || !(val is ConstantExpression) || val.Type == typeof(string))
                        fBlocked = true; // a number is written within a computed value; a string would be a parameter, which GROUP BY does not match
                }
                // A blocked child blocks its parent, and OR-ing with the saved value keeps a block
                // from an earlier sibling for the shared parent.
                fBlocked |= lSaveBlocked;
                return val;
            }
        }
    }

    /// <summary>
    /// Result element of a GroupBy without a result selector: a key plus the element sequence,
    /// which every enumeration reads again.
    /// </summary>
    internal class Grouping<TKey, TElement> : IGrouping<TKey, TElement>
    {
        readonly TKey fKey;
        readonly IEnumerable<TElement> fGroup;

        public Grouping(TKey aKey, IEnumerable<TElement> aGroup)
        {
            fKey = aKey;
            fGroup = aGroup;
        }

        public TKey Key => 
            fKey;

        public IEnumerator<TElement> GetEnumerator() => 
            fGroup.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => 
            fGroup.GetEnumerator();
    }
}
