using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using BranoMex.DataAbstract.Server;

namespace BranoMex.DataAbstract.Linq
{
    /// <summary>
    /// Compiles a projection's projector into the code that builds each result from a row of the answer.
    /// A query nested in the projector is run per row through the provider, with the row's values as its parameters.
    /// </summary>
    internal class ProjectionBuilder : ExpressionVisitor
    {
        /// <summary>
        /// One parameter instance is shared by every lambda Build makes. Column reads in the
        /// projector refer to it, so the lambda must be built over this same instance.
        /// </summary>
        readonly ParameterExpression fRow = Expression.Parameter(typeof(QueryResult), "aRow");
        SelectExpression fSelect;
        Expression fProvider;

        /// <summary>
        /// A lambda from the current row of a QueryResult to one result; aProvider is the IRemoteQueryProvider that runs nested queries.
        /// </summary>
        public static LambdaExpression Build(IRemoteQueryProvider aTable, ProjectionExpression aProjection, Expression aProvider)
        {
            // fSelect is the select whose columns the row carries. Columns of other aliases are
            // left for nested queries.
            var lBuilder = new ProjectionBuilder { fSelect = aProjection.Select, fProvider = aProvider };
            return Expression.Lambda(lBuilder.Visit(aProjection.Projector), lBuilder.fRow);
        }

        /// <summary>
        /// A reader from a whole QueryResult to the answer: the results, or the one value the aggregator makes of them.
        /// expectsCloningResult: the results are copied out while the rows are read, so they outlive the data reader.
        /// </summary>
        public static Expression<Func<QueryResult, object>> GetReader(LambdaExpression aProjector, LambdaExpression anAggregator, bool expectsCloningResult)
        {
            var lResult = Expression.Parameter(typeof(QueryResult), "aResult");
            // Read<T> is closed over the projector's result type, so the aggregator, such as
            // Single<int>, receives an IEnumerable of that exact type.
            Expression lBody = Expression.Call(typeof(ProjectionBuilder), nameof(Read), new[] { aProjector.Body.Type }, lResult, aProjector,
                Expression.Constant(expectsCloningResult));
            if (anAggregator != null)
                lBody = Expression.Invoke(anAggregator, lBody);
            // The whole answer is boxed, for example a List of rows or the single int that Count
            // gives.
            return Expression.Lambda<Func<QueryResult, object>>(Expression.Convert(lBody, typeof(object)), lResult);
        }

        static IEnumerable<T> Read<T>(QueryResult aResult, Func<QueryResult, T> aProjector, bool aCopy)
        {
            // Rows yields the same QueryResult every time with its current row moved on, so the
            // projector must take its values out straight away.
            IEnumerable<T> lResults = aResult.Rows().Select(aProjector);
            // Without a copy the results are lazy and read from the reader only when enumerated; a
            // second enumeration finds the rows used up.
            return aCopy ? lResults.ToList() : lResults;
        }

        public override Expression VisitColumn(ColumnExpression val)
        {
            // A column of another select belongs to an outer row or a nested query, so it is kept
            // as it is.
            if (val.Alias != fSelect.Alias)
                return val;
            // The ordinal is the column's position among the select's declarations, matched by
            // exact name, and fRow is indexed by it.
            int lOrdinal = fSelect.Columns.ToList().FindIndex(c => c.Name == val.Name);
            if (lOrdinal < 0)
                throw new LinqException("The column '" + val.Name + "' is not in the query");
            return Expression.Call(fRow, nameof(QueryResult.GetValue), new[] { val.Type }, Expression.Constant(lOrdinal));
        }

        /// <summary>
        /// A null test column means no inner row matched, so the member gets its type's default
        /// instead of reading the inner columns.
        /// </summary>
        public override Expression VisitOuterJoined(OuterJoinedExpression val) => 
            Expression.Condition(Expression.Equal(Visit(val.Test), Expression.Constant(null, val.Test.Type)), Expression.Default(val.Type), Visit(val.Expression));

        public override Expression VisitProjection(ProjectionExpression val)
        {
            // Columns of this row used inside the nested query become named values. Their values
            // are read from the current row and sent as parameters.
            var lQuery = (ProjectionExpression)Parameterizer.Parameterize(val, fSelect.Alias);
            var lValues = NamedValueGatherer.Gather(lQuery.Select);
            // Nested results are copied, so they outlive the nested query's data reader.
            Expression lReader = GetReader(Build(null, lQuery, fProvider), lQuery.Aggregator, true);
            // The SQL text and the parameter names are fixed when the projector is built; only the
            // parameter values are computed per row.
            Expression lResult = Expression.Call(fProvider,
                typeof(IRemoteQueryProvider).GetMethod("Execute", new[] { typeof(string), typeof(string[]), typeof(object[]), typeof(Func<QueryResult, object>) }),
                Expression.Constant(new QueryFormatter().Format(lQuery.Select)),
                Expression.Constant(lValues.Select(v => v.Name).ToArray()),
                Expression.NewArrayInit(typeof(object), lValues.Select(v => Expression.Convert(Visit(v.Value), typeof(object)))),
                lReader);
            // a sequence is an IQueryable, as the member it is assigned to may be
            Type lElement = lQuery.Projector.Type;
            // An aggregated value is converted straight to the member's type; a sequence first
            // goes through IEnumerable<T>.
            if (lQuery.Aggregator == null)
                lResult = Expression.Call(typeof(Queryable), "AsQueryable", new[] { lElement }, Expression.Convert(lResult, typeof(IEnumerable<>).MakeGenericType(lElement)));
            return Expression.Convert(lResult, val.Type);
        }
    }

    /// <summary>
    /// The rows of an answer as a reader sees them: a current row, its values by the ordinals of the query's columns.
    /// </summary>
    public abstract class QueryResult
    {
        /// <summary>
        /// The current row's values by column ordinal, set by each subclass's MoveNext.
        /// </summary>
        protected object[] fRow;

        protected abstract bool MoveNext();

        internal IEnumerable<QueryResult> Rows()
        {
            // Each yield returns this same object, so a consumer that holds on to it sees later
            // rows' values.
            while (MoveNext())
                yield return this;
        }

        public T GetValue<T>(int anIndex)
        {
            object lValue = fRow[anIndex];
            // Null and DBNull both give default(T): null for references and nullables, and 0 or
            // false for value types.
            if (lValue == null || lValue is DBNull)
                return default(T);
            if (lValue is T)
                return (T)lValue;
            // Any other value is converted to T with nullable removed, using the invariant
            // culture. For example, an Int64 5 read as int? gives 5, and a stored 3 read as an
            // enum gives that enum with value 3.
            Type lType = Utilities.GetNonNullable(typeof(T));
            return (T)(lType.IsEnum ? Enum.ToObject(lType, lValue) : Convert.ChangeType(lValue, lType, CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Rows already copied out of the data reader.
    /// </summary>
    internal class CloningQueryResult : QueryResult
    {
        readonly List<object[]> fRows;
        /// <summary>
        /// Starts at -1, so the first MoveNext moves to row 0.
        /// </summary>
        int fIndex = -1;

        public CloningQueryResult(List<object[]> aRows)
        {
            fRows = aRows;
        }

        protected override bool MoveNext()
        {
            // Once past the last row, every later call also returns false.
            if (++fIndex >= fRows.Count)
                return false;
            fRow = fRows[fIndex];
            return true;
        }
    }

    /// <summary>
    /// Rows read from the data reader as they are used; anOffsets[i] is the ordinal of the reader's column i.
    /// </summary>
    internal class EnumerableQueryResult : QueryResult
    {
        readonly IDataReader fReader;
        readonly int[] fOffsets;

        public EnumerableQueryResult(IDataReader aReader, int[] anOffsets)
        {
            fReader = aReader;
            // A null offsets array reads as no columns, so every row comes out empty.
            fOffsets = anOffsets ?? new int[0];
        }

        protected override bool MoveNext()
        {
            if (!fReader.Read())
                return false;
            // A fresh array per row, so a row array already taken is not overwritten by the next
            // row.
            fRow = new object[fOffsets.Length];
            // Reader column i goes to ordinal fOffsets[i]. For example, offsets {1,0} store the
            // reader's first value in fRow[1].
            for (int i = 0; i < fOffsets.Length; i++)
                fRow[fOffsets[i]] = fReader.GetValue(i);
            return true;
        }
    }

    /// <summary>
    /// A translated query: the request to send and the reader of its answer.
    /// </summary>
    internal class RequestData
    {
        public string Sql;
        public string TableName;
        public IRemoteQueryProvider RemoteTable;
        public TableRequestInfo RequestInfo;
        public Expression<Func<QueryResult, object>> Reader;
    }

    /// <summary>
    /// A table queried with parameters of its own (GetTable(DataParameter[])); the binder puts them on the query's select.
    /// </summary>
    internal static class ParameterizedRequest
    {
        /// <summary>
        /// The call itself marks the expression tree: QueryBinder recognises it by its declaring
        /// type and takes the parameters from the constant argument.
        /// </summary>
        public static RemoteTableQuery<T> WithParameters<T>(RemoteTable<T> aTable, DataParameter[] aParameters) where T : class, new() => 
            new RemoteTableQuery<T>(aTable, Expression.Call(((Func<RemoteTable<T>, DataParameter[], RemoteTableQuery<T>>)WithParameters).Method,
                aTable.Expression, Expression.Constant(aParameters)));
    }
}
