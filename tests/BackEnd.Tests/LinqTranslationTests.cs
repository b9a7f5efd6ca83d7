/*
 * Tests LINQ queries over remote tables in two ways: as SQL text taken from ToString or
 * GetQueryText, and as the TableRequestInfo that reaches a recording channel standing in for the
 * service. The constructor connects one adapter to that Recorder. Request enumerates a query so
 * the Recorder holds its request. Sql and Flat reduce the text to one line so it can be compared
 * with the expected strings. The later tests cover row changes: temporary keys on new rows,
 * cloning, merging confirmed values back into objects, and ApplyChanges handing a new master's key
 * to its details.
 */
using System;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using BranoMex.DataAbstract;
using BranoMex.DataAbstract.Expressions;
using WhereBinary = BranoMex.DataAbstract.Expressions.BinaryExpression;
using WhereParameter = BranoMex.DataAbstract.Expressions.ParameterExpression;
using WhereConstant = BranoMex.DataAbstract.Expressions.ConstantExpression;
using BranoMex.DataAbstract.Linq;
using BranoMex.DataAbstract.Schema;
using BranoMex.DataAbstract.Server;
using BranoMex.SDK;
using Xunit;

namespace BackEnd.Tests
{
    // LINQ queries over remote tables translated to SQL and to dynamic-where requests; no server is needed.
    public class LinqTranslationTests
    {
        /// <summary>
        /// Id and Name carry FieldName, so the SQL uses CODIGO and DESCRICAO for them while Cat and
        /// Price keep their property names; the Columns constant expects exactly this mapping.
        /// </summary>
        [TableName("Item")]
        public class Item
        {
            /// <summary>
            /// the auto-increment key is the one that gets negative temporary values on insert (-1,
            /// then -2) in the change tests.
            /// </summary>
            [PrimaryKey, LogChanges, DataType(DataType.AutoInc), FieldName("CODIGO")]
            public int Id { get; set; }
            [LogChanges, FieldName("DESCRICAO")]
            public string Name { get; set; }
            [LogChanges]
            public int Cat { get; set; }
            [LogChanges]
            public double Price { get; set; }
        }

        [TableName("Part")]
        public class Part
        {
            [PrimaryKey, LogChanges]
            public int PartId { get; set; }
            /// <summary>
            /// the relation names Item's field CODIGO, not the property Id; ApplyChanges relies on
            /// it to copy a new master's key into ItemId.
            /// </summary>
            [LogChanges, Relation("Item", "CODIGO")]
            public int ItemId { get; set; }
            [LogChanges]
            public string Code { get; set; }
        }

        // a key that is not logged, behind a field that is not logged
        [TableName("Note")]
        public class Note : System.ComponentModel.INotifyPropertyChanged
        {
            /// <summary>
            /// a backing field lets the Cat setter raise PropertyChanged; the tests need that event
            /// to see Cat values set after a row is already tracked.
            /// </summary>
            int fCat;
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            public string Text { get; set; }
            /// <summary>
            /// this key has no LogChanges, yet the update test expects Id in both OldValues and
            /// NewValues.
            /// </summary>
            [PrimaryKey, DataType(DataType.AutoInc)]
            public int Id { get; set; }
            [LogChanges]
            public int Cat { get { return fCat; } set { fCat = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Cat")); } }
        }

        // the service's side: it keeps the requests that reach it and answers an empty table
        class Recorder : IClientChannel
        {
            /// <summary>
            /// both fields hold only the last data request; each Dispatch overwrites them.
            /// </summary>
            public TableRequestInfo Request;
            public string TableName;

            /// <summary>
            /// answers UpdateData by echoing its first parameter; any other message must carry
            /// exactly one table name and one request info, since Single throws otherwise.
            /// </summary>
            public void Dispatch(IMessage aMessage)
            {
                // the changes come back as they were sent
                if (aMessage.MethodName == "UpdateData")
                {
                    // because the deltas come back unchanged, the statuses and values a test set
                    // before ApplyChanges are what the adapter reads as the server's answer.
                    aMessage.Result = aMessage.Parameters[0];
                    return;
                }
                TableName = ((string[])aMessage.Parameters[0]).Single();
                Request = ((TableRequestInfo[])aMessage.Parameters[1]).Single();
                // an empty table with the requested name is enough for the query to finish
                // enumerating with zero rows.
                aMessage.Result = new Bin2DataStreamer().WriteTables(new[] { new DataTable(TableName) });
            }
        }

        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts with a fresh recorder
        /// and adapter and with UseDynamicWhere at its default.
        /// </summary>
        readonly Recorder fRecorder = new Recorder();
        readonly LinqRemoteDataAdapter fAdapter;
        readonly RemoteTable<Item> fItems;
        readonly RemoteTable<Part> fParts;

        public LinqTranslationTests()
        {
            // the Recorder is the RemoteService's channel, so every request the adapter sends ends
            // in Dispatch instead of going over a network.
            fAdapter = new LinqRemoteDataAdapter { RemoteService = new RemoteService(new BinMessage(), fRecorder, "DataService") };
            fItems = fAdapter.GetTable<Item>();
            fParts = fAdapter.GetTable<Part>();
        }

        // the request that the query sends
        TableRequestInfo Request(IQueryable aQuery)
        {
            ((System.Collections.IEnumerable)aQuery).Cast<object>().ToList();
            // the enumeration just above is what makes the query send its request; only after it
            // does the Recorder hold this query's request.
            return fRecorder.Request;
        }

        /// <summary>
        /// every run of whitespace becomes one space and the ends are trimmed, so a line break plus
        /// two spaces between SELECT and a column compares as "SELECT a".
        /// </summary>
        static string Flat(string aSql) => 
            Regex.Replace(aSql, @"\s+", " ").Trim();

        /// <summary>
        /// for a remote query, ToString gives the SQL that these tests compare against.
        /// </summary>
        static string Sql(IQueryable aQuery) => 
            Flat(aQuery.ToString());

        // a query that ends in a single value (First, Count, Any, ...)
        string Sql<R>(Expression<Func<R>> aQuery) => 
            Flat(fItems.GetQueryText(aQuery.Body));

        /// <summary>
        /// the four Item columns under alias t0 in declaration order; the nested-select test swaps
        /// t0 for t1.
        /// </summary>
        const string Columns = "[t0].[CODIGO], [t0].[DESCRICAO], [t0].[Cat], [t0].[Price]";

        [Fact]
        public void Query_GivesItsSql()
        {
            // && binds tighter than ||, so the AND group ends up inside the OR; == null becomes IS
            // NULL; Skip(2).Take(5) becomes TOP (5) SKIP (2); the anonymous projection keeps only
            // two columns.
            var lQuery = fItems.Where(x => x.Cat == 1 && !(x.Price > 10) || x.Name == null).OrderBy(x => x.Name).ThenByDescending(x => x.Id)
                .Select(x => new { x.Id, x.Name }).Skip(2).Take(5);
            Assert.Equal("SELECT TOP (5) SKIP (2) [t0].[CODIGO], [t0].[DESCRICAO] FROM [Item] AS [t0]"
                + " WHERE ((([t0].[Cat] = 1) AND (NOT (([t0].[Price] > 10)))) OR ([t0].[DESCRICAO] IS NULL))"
                + " ORDER BY [t0].[DESCRICAO] ASC, [t0].[CODIGO] DESC", Sql(lQuery));
            // string constants turn into parameters :p0 and :p1; Contains wraps its parameter in
            // '%' on both sides, StartsWith only after; Length, ToUpper and Trim map to
            // CHARACTER_LENGTH, UPPER and TRIM(BOTH ...).
            Assert.Equal("SELECT " + Columns + " FROM [Item] AS [t0] WHERE ((([t0].[DESCRICAO] LIKE '%' + :p0 + '%')"
                + " AND ([t0].[DESCRICAO] LIKE :p1 + '%')) AND (CHARACTER_LENGTH (TRIM( BOTH UPPER ([t0].[DESCRICAO]))) > 3))",
                Sql(fItems.Where(x => x.Name.Contains("a") && x.Name.StartsWith("b") && x.Name.ToUpper().Trim().Length > 3)));
            Assert.Equal("SELECT DISTINCT [t0].[Cat] FROM [Item] AS [t0]", Sql(fItems.Select(x => x.Cat).Distinct()));
            // builds a SelectExpression by hand to check that ApplyColumns keeps the distinct
            // flag.
            Assert.True(new SelectExpression(typeof(int), null, new ColumnDeclaration[0], null, null, null, aIsDistinct: true).ApplyColumns(new ColumnDeclaration[0]).Distinct);
            // First becomes TOP (1), and its predicate becomes the WHERE.
            Assert.Equal("SELECT TOP (1) " + Columns + " FROM [Item] AS [t0] WHERE ([t0].[Cat] = 2)", Sql(() => fItems.First(x => x.Cat == 2)));
            Assert.Equal("SELECT AVG([t0].[Price]) AS [agg] FROM [Item] AS [t0] WHERE ([t0].[Cat] = 2)",
                Sql(() => fItems.Where(x => x.Cat == 2).Average(x => x.Price)));
        }

        [Fact]
        public void DynamicWhere_GivesTableFieldsWhereAndParameters()
        {
            // with dynamic where the filter travels as an expression tree in a TableRequestInfoV5
            // instead of as SQL text.
            fAdapter.UseDynamicWhere = true;
            string lName = "abc";
            var lInfo = Assert.IsType<TableRequestInfoV5>(Request(fItems.Where(x => x.Name == lName && x.Cat > 3).Select(x => new { x.Id, x.Name })));
            Assert.Equal("Item", fRecorder.TableName);
            // only the projected fields are requested, by their field names rather than property
            // names.
            Assert.Equal(new[] { "CODIGO", "DESCRICAO" }, lInfo.DynamicSelectFieldNames);
            // WhereClause is XML; read back, it is And(Equal(DESCRICAO, p0), Greater(Cat, 3)).
            var lWhere = (WhereBinary)WhereExpression.FromXmlNode(lInfo.WhereClause);
            var lLeft = (WhereBinary)lWhere.Left;
            var lRight = (WhereBinary)lWhere.Right;
            Assert.Equal((BinaryOperator.And, BinaryOperator.Equal, "DESCRICAO", "p0", BinaryOperator.Greater, "Cat", (object)3),
                (lWhere.Operator, lLeft.Operator, ((FieldExpression)lLeft.Left).FieldName, ((WhereParameter)lLeft.Right).ParameterName,
                lRight.Operator, ((FieldExpression)lRight.Left).FieldName, ((WhereConstant)lRight.Right).Value));
            // the captured local becomes parameter p0, while the literal 3 stays a constant in the
            // tree.
            Assert.Equal("p0=abc", string.Join(",", lInfo.Parameters.Select(p => p.Name + "=" + p.Value)));
        }

        [Fact]
        public void LocalValues_BecomeNamedParameters_NumbersStayInTheText()
        {
            string lName = "O'Brien";
            DateTime lWhen = new DateTime(2026, 1, 2);
            int lCat = 7;
            // lName is used twice and both uses share :p0; the local int lCat is written into the
            // text as 7; lWhen.ToString is evaluated on the client and its formatted value becomes
            // p1.
            var lQuery = fItems.Where(x => x.Name == lName && x.Cat == lCat && x.Name != lWhen.ToString("yyyy") && x.Name != lName);
            Assert.Equal("SELECT " + Columns + " FROM [Item] AS [t0] WHERE (((([t0].[DESCRICAO] = :p0) AND ([t0].[Cat] = 7))"
                + " AND ([t0].[DESCRICAO] <> :p1)) AND ([t0].[DESCRICAO] <> :p0))", Sql(lQuery));
            // without dynamic where the request is a TableRequestInfoV6 carrying the same SQL that
            // ToString shows.
            var lRequest = Request(lQuery);
            Assert.Equal(Sql(lQuery), Flat(((TableRequestInfoV6)lRequest).Sql));
            Assert.Equal("p0=O'Brien,p1=2026", string.Join(",", lRequest.Parameters.Select(p => p.Name + "=" + p.Value)));
        }

        [Fact]
        public void TableParameters_AreSentWithTheRequest()
        {
            var lParameters = new[] { new DataParameter { Name = "Since", Value = 3 } };
            var lRequest = Request(fAdapter.GetTable<Item>(lParameters).Where(x => x.Name == "x"));
            // parameters given to GetTable come first, then the query's own parameters.
            Assert.Equal("Since=3,p0=x", string.Join(",", lRequest.Parameters.Select(p => p.Name + "=" + p.Value)));
        }

        [Fact]
        public void Joins_InnerCrossApplyAndLeftOuter()
        {
            // a join clause becomes INNER JOIN, and the string constant in the where becomes :p0.
            Assert.Equal("SELECT [t0].[DESCRICAO], [t1].[Code] FROM [Item] AS [t0] INNER JOIN [Part] AS [t1] ON ([t0].[CODIGO] = [t1].[ItemId])"
                + " WHERE ([t1].[Code] = :p0)",
                Sql(from x in fItems join y in fParts on x.Id equals y.ItemId where y.Code == "A" select new { x.Name, y.Code }));
            // a second from with no correlation becomes CROSS JOIN.
            Assert.Equal("SELECT [t0].[DESCRICAO], [t1].[Code] FROM [Item] AS [t0] CROSS JOIN [Part] AS [t1]",
                Sql(from x in fItems from y in fParts select new { x.Name, y.Code }));
            // a correlated query with TOP stays an apply; without it, it becomes a join on its where
            Assert.Equal("SELECT [t0].[DESCRICAO], [t1].[Code] FROM [Item] AS [t0] CROSS APPLY ( SELECT TOP (1) [t2].[Code] FROM [Part] AS [t2]"
                + " WHERE ([t2].[ItemId] = [t0].[CODIGO]) ) AS [t1]",
                Sql(from x in fItems from y in fParts.Where(y => y.ItemId == x.Id).Take(1) select new { x.Name, y.Code }));
            // a group join flattened with DefaultIfEmpty becomes LEFT OUTER JOIN, with the inner
            // table's column written first in ON.
            Assert.Equal("SELECT [t0].[DESCRICAO], [t1].[Code] FROM [Item] AS [t0] LEFT OUTER JOIN [Part] AS [t1] ON ([t1].[ItemId] = [t0].[CODIGO])",
                Sql(from x in fItems join y in fParts on x.Id equals y.ItemId into g from y in g.DefaultIfEmpty() select new { x.Name, y.Code }));
        }

        [Fact]
        public void GroupBy_AggregatesBecomeColumnsOfTheGroupingSelect()
        {
            // each aggregate of the grouping gets a column agg1, agg2 and so on, in the order it
            // appears.
            Assert.Equal("SELECT [t0].[Cat], COUNT(*) AS [agg1], SUM([t0].[Price]) AS [agg2] FROM [Item] AS [t0] GROUP BY [t0].[Cat]",
                Sql(fItems.GroupBy(x => x.Cat).Select(g => new { g.Key, N = g.Count(), S = g.Sum(x => x.Price) })));
            // with the result-selector overload, the aggregate column is named c1 instead of agg1.
            Assert.Equal("SELECT [t0].[Cat], MAX([t0].[CODIGO]) AS [c1] FROM [Item] AS [t0] GROUP BY [t0].[Cat]",
                Sql(fItems.GroupBy(x => x.Cat, (k, g) => new { k, M = g.Max(x => x.Id) })));
            // filtering on a group's count wraps the grouping select as subquery t1 under alias
            // t0, and the outer WHERE reads its agg1 column.
            Assert.Equal("SELECT [t0].[Cat] FROM ( SELECT [t1].[Cat], COUNT(*) AS [agg1] FROM [Item] AS [t1] GROUP BY [t1].[Cat] ) AS [t0]"
                + " WHERE ([t0].[agg1] > 1)", Sql(fItems.GroupBy(x => x.Cat).Where(g => g.Count() > 1).Select(g => g.Key)));
        }

        [Fact]
        public void Subqueries_ExistsInAndScalar()
        {
            int[] lIds = { 1, 2 };
            // a local array's Contains becomes IN with its numbers written out; Any becomes a
            // correlated EXISTS over SELECT NULL.
            Assert.Equal("SELECT " + Columns + " FROM [Item] AS [t0] WHERE ([t0].[CODIGO] IN (1, 2) AND EXISTS( SELECT NULL FROM [Part] AS [t1]"
                + " WHERE ([t1].[ItemId] = [t0].[CODIGO]) ))", Sql(fItems.Where(x => lIds.Contains(x.Id) && fParts.Any(y => y.ItemId == x.Id))));
            // Contains over a projected subquery becomes IN with a nested select.
            Assert.Equal("SELECT " + Columns + " FROM [Item] AS [t0] WHERE [t0].[CODIGO] IN ( SELECT [t1].[ItemId] FROM [Part] AS [t1] )",
                Sql(fItems.Where(x => fParts.Select(y => y.ItemId).Contains(x.Id))));
            // a Count inside the projection becomes a correlated scalar subquery aliased c1.
            Assert.Equal("SELECT [t0].[DESCRICAO], ( SELECT COUNT(*) AS [agg] FROM [Part] AS [t1] WHERE ([t1].[ItemId] = [t0].[CODIGO]) ) AS [c1]"
                + " FROM [Item] AS [t0]", Sql(fItems.Select(x => new { x.Name, N = fParts.Count(y => y.ItemId == x.Id) })));
            // at the root: the rows are counted
            Assert.Equal("SELECT COUNT(*) AS [agg] FROM [Item] AS [t0] WHERE (NOT (([t0].[Price] > 0)))", Sql(() => fItems.All(x => x.Price > 0)));
        }

        [Fact]
        public void LimitsOfAnInnerQuery_ApplyBeforeTheOuterWhere()
        {
            // because Take comes before Where, the limited and ordered select becomes the inner
            // query, the filter applies to its five rows, and the order is repeated outside.
            Assert.Equal("SELECT " + Columns + " FROM ( SELECT TOP (5) " + Columns.Replace("t0", "t1") + " FROM [Item] AS [t1]"
                + " ORDER BY [t1].[CODIGO] ASC ) AS [t0] WHERE ([t0].[Cat] = 1) ORDER BY [t0].[CODIGO] ASC", Sql(fItems.OrderBy(x => x.Id).Take(5).Where(x => x.Cat == 1)));
        }

        [Fact]
        public void DynamicWhere_RefusesWhatItCannotSend()
        {
            // dynamic where can carry only a plain filter, so ordering, grouping, joins and
            // StartsWith each raise a LinqException whose message names the cause.
            fAdapter.UseDynamicWhere = true;
            Assert.Contains("OrderBy", Assert.Throws<LinqException>(() => Request(fItems.OrderBy(x => x.Name))).Message);
            Assert.Contains("GroupBy", Assert.Throws<LinqException>(() => Request(fItems.GroupBy(x => x.Cat).Select(g => g.Key))).Message);
            Assert.Contains("table source", Assert.Throws<LinqException>(() => Request(fItems.Join(fParts, x => x.Id, y => y.ItemId, (x, y) => x))).Message);
            Assert.Contains("not supported", Assert.Throws<LinqException>(() => Request(fItems.Where(x => x.Name.StartsWith("a")))).Message);
        }

        [Fact]
        public void Unsupported_RaisesLinqException()
        {
            // Reverse and IndexOf have no translation and raise LinqException.
            Assert.Throws<LinqException>(() => Sql(fItems.Reverse()));
            Assert.Throws<LinqException>(() => Sql(fItems.Where(x => x.Name.IndexOf("a") > 0)));
        }

        [Fact]
        public void NewRows_GetTemporaryKeys_AndCloneTableCopies()
        {
            var lRow = new Item { Name = "n" };
            DeltaChange lChange = fItems.InsertRow(lRow);
            // InsertRow gives the row a temporary key of -1, and the next new row from the adapter
            // keeps counting down to -2.
            Assert.Equal(-1, lRow.Id);
            Assert.Equal(-2, fAdapter.NewRow<Item>().Id);
            Assert.Equal(ChangeType.Insert, lChange.Type);
            // CloneTable returns a new object that has the same values as the row.
            Item lClone = fItems.CloneTable(lRow);
            Assert.NotSame(lRow, lClone);
            Assert.Equal((-1, "n"), (lClone.Id, lClone.Name));

            var lNotes = fAdapter.GetTable<Note>();
            // with a single row, UpdateRow takes both old and new values from it.
            DeltaChange lUpdate = lNotes.UpdateRow(new Note { Id = 5, Cat = 2 });
            Assert.Equal((5, 5, 2), (lUpdate.OldValues.Values["Id"], lUpdate.NewValues.Values["Id"], lUpdate.NewValues.Values["Cat"]));
            var lNote = new Note { Cat = 3 };
            DeltaChange lInsert = lNotes.InsertRow(lNote);
            (lInsert.Status, lInsert.NewValues.Values["Id"]) = (ChangeStatus.Confirmed, 77);
            lNotes.MergeChanges();
            Assert.Equal((77, 3), (lNote.Id, lNote.Cat));
            // values set later, on a new row and on an item of a binding list
            lNote = fAdapter.NewRow<Note>();
            DeltaChange lNewRow = lNotes.Changes.Changes.Last();
            lNote.Cat = 4;
            var lListed = new Note { Id = 8 };
            new DABindingList<Note>(lNotes).Add(lListed);
            lListed.Cat = 6;
            Assert.Equal((4, 6), (lNewRow.NewValues.Values["Cat"], lNotes.Changes.Changes.Last().NewValues.Values["Cat"]));
        }

        [Fact]
        public void ApplyChanges_GivesTheDetailsOfANewMasterItsKey()
        {
            var lItem = new Item { Name = "m" };
            // writing 50 into the insert's CODIGO stands for the key the server gives; lItem.Id
            // still holds the temporary key when lNew takes it as ItemId.
            fItems.InsertRow(lItem).NewValues.Values["CODIGO"] = 50;
            var lOld = new Part { PartId = 1, ItemId = 7 };
            var lNew = new Part { PartId = 2, ItemId = lItem.Id };
            fParts.UpdateRow(lOld, lOld);
            fParts.InsertRow(lNew);
            foreach (DeltaChange lChange in fItems.Changes.Concat(fParts.Changes))
                lChange.Status = ChangeStatus.Confirmed;

            // the changes go through the Recorder's UpdateData echo; the detail whose ItemId
            // matched the temporary key receives 50, while ItemId 7 stays as it is.
            fAdapter.ApplyChanges();

            Assert.Equal((50, 50, 7), (lItem.Id, lNew.ItemId, lOld.ItemId));
        }
    }
}
