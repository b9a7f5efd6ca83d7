/*
 * RemoteTable<T> binds the entity class T to a remote table and acts as its own LINQ query
 * provider. The constructor reads the table name from TableNameAttribute and builds a schema and
 * an empty Delta from T's public properties. Queries flow from CreateQuery into Execute, where
 * Translate runs the expression through MakeProjection, turns it into SQL or a dynamic-where
 * request with merged parameters, and hands it to the data adapter's FetchData, whose callback
 * fills the result. Row edits go to the adapter, and MergeChanges matches each change in fChanges
 * against the original rows in fOriginalChanges to copy server-logged values back into the
 * entities.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

using BranoMex.DataAbstract;
using BranoMex.DataAbstract.Linq;
using BranoMex.DataAbstract.Server;

namespace BranoMex.DataAbstract.Linq
{
    /// <summary>
    /// The RemoteTable class corresponds to a database table and to the Delta
    /// </summary>
    public partial class RemoteTable<T> : RemoteTableQuery<T>, IQueryProvider, IRemoteQueryProvider, IRemoteTable
        where T : class, new()
    {
        /// <summary>
        /// Linear search over fOriginalChanges for the first entry whose OldValues, at every key
        /// index in aFields, equal the paired value. A null or empty key list returns null at once,
        /// so MergeChanges throws for tables with neither primary key nor logged fields.
        /// </summary>
        internal DeltaOrigin<T> SelectField(List<KeyValuePair<int, object>> aFields)
        {
            if ((aFields == null) || (aFields.Count == 0))
                return null;

            int cDelIdx;

            for (cDelIdx = 0; cDelIdx <= fOriginalChanges.Count - 1; cDelIdx++)
            {
                DeltaOrigin<T> curDelList = fOriginalChanges[cDelIdx];

                bool match = true;
                for (int cFldIdx = 0; cFldIdx <= aFields.Count - 1; cFldIdx++)
                {
                    object v1 = curDelList.OriginalChange.OldValues.Values[aFields[cFldIdx].Key];
                    object v2 = aFields[cFldIdx].Value;
                    // Two nulls count as a match, and a single null is a mismatch. Otherwise
                    // object.Equals decides, so a boxed int 5 does not match a boxed long 5.
                    if ((v1 != null) || (v2 != null))
                    {
                        if ((v1 == null) || (v2 == null) || (!v1.Equals(v2)))
                        {
                            match = false;
                            break;
                        }
                    }
                }

                if (match)
                    return curDelList;
            }

            return null;
        }

        /// <summary>
        /// Builds the full request for an expression: SQL text, request info, table name,
        /// parameters and the reader that turns fetched rows into the result shape.
        /// </summary>
        internal RequestData Translate(Expression anExpression)
        {
            ProjectionExpression projection = MakeProjection(anExpression);
            RequestData result = new RequestData();

            DataParameter[] lNewParams;
            result.Sql = new QueryFormatter().Format(projection.Select, out lNewParams);
            result.RemoteTable = this;
            result.TableName = this.TableName;

            LambdaExpression lambda = anExpression as LambdaExpression;
            if (lambda != null)
                anExpression = lambda.Body;

            var parameters = NamedValueGatherer.Gather(projection.Select);

            // Dynamic-where requests carry no SQL; the formatter fills the V5 info from the select
            // and returns the table name to request. Otherwise the V6 info carries the formatted
            // SQL.
            if (fDataAdapter.UseDynamicWhere)
            {
                var info = new TableRequestInfoV5();
                result.RequestInfo = info;

                // This is where we rewrite the TableName based on the query.
                result.TableName = new DynamicRequestFormatter().Format(projection.Select, info);
                result.RequestInfo.IncludeSchema = true;
            }
            else
            {
                var info = new TableRequestInfoV6();
                info.Sql = result.Sql;
                result.RequestInfo = info;
            }

            // The projector gets the root queryable's Provider cast to IRemoteQueryProvider, so
            // nested queries inside a projection are executed through that provider's Execute(sql,
            // ...).
            var rootExpression = RootQueryableFinder.Find(this.Expression);
            var provider = Expression.Convert(Expression.Property(rootExpression, typeof(IQueryable).GetProperty("Provider")), typeof(IRemoteQueryProvider));
            var projector = ProjectionBuilder.Build(this, projection, provider);
            var reader = ProjectionBuilder.GetReader(projector, projection.Aggregator, expectsCloningResult: true);

            var paramNames = parameters.Select(v => v.Name).ToArray();
            // Each gathered named value is expected to wrap a ConstantExpression, which the
            // Parameterizer step in MakeProjection produces.
            var paramValues = parameters.Select(v => (ConstantExpression)v.Value).Select(c => c == null ? null : c.Value).ToArray();
            result.RequestInfo.Parameters = new DataParameter[paramNames == null ? 0 : paramNames.Length];
            for (int i = 0; i <= result.RequestInfo.Parameters.Length - 1; i++)
            {
                result.RequestInfo.Parameters[i] = new DataParameter() { Name = paramNames[i], Value = paramValues[i] };
            }

            // Formatter-generated parameters go first, followed by the gathered ones. For example,
            // 2 new and 3 gathered parameters give a 5-element array with the new ones at 0..1 and
            // the gathered ones at 2..4.
            if ((lNewParams == null ? 0 : lNewParams.Length) > 0)
            {
                if ((result.RequestInfo.Parameters).Length == 0)
                result.RequestInfo.Parameters = lNewParams;
            else
            {
                DataParameter[] lImportedParams = new DataParameter[(lNewParams).Length + (result.RequestInfo.Parameters).Length];
                Array.Copy(lNewParams, lImportedParams, (lNewParams).Length);
                Array.Copy(result.RequestInfo.Parameters, 0, lImportedParams, (lNewParams).Length, (result.RequestInfo.Parameters).Length);
                result.RequestInfo.Parameters = lImportedParams;
            }
            }

            result.Reader = reader;
            return result;
        }

        RequestData IRemoteTable.Translate(Expression anExpression)
        {
            return this.Translate(anExpression);
        }

        bool IRemoteTable.CanBeEvaluatedLocally(Expression anExpression)
        {
            return this.CanBeEvaluatedLocally(anExpression);
        }

        /// <summary>
        /// Tells Evaluator.Eval which subtrees may be computed on the client before translation.
        /// Anything returning false stays in the tree and is sent to the server.
        /// </summary>
        internal bool CanBeEvaluatedLocally(Expression expr)
        {
            ConstantExpression c = expr as ConstantExpression;
            // A constant holding a queryable of this same provider is the query root, so it must
            // stay unevaluated.
            if (c != null && c.Value as IQueryable != null && ((IQueryable) (c.Value)).Provider == this)
                return false;

            MethodCallExpression mc = expr as MethodCallExpression;
            // Queryable and Enumerable operator calls are the query itself and must be translated,
            // not run locally.
            if ((mc != null) &&
                ((mc.Method.DeclaringType == typeof(Queryable)) ||
                ((mc.Method.DeclaringType == typeof(Enumerable)))))
            {
                return false;
            }
            // A conversion to object is treated as local even when its operand would not be. This
            // check runs before the parameter test below.
            if ((expr.NodeType == ExpressionType.Convert) &&
                (expr.Type == typeof(object)))
            {
                return true;
            }
            return ((expr.NodeType != ExpressionType.Parameter) &&
                    (expr.NodeType != ExpressionType.Lambda));
        }

        /// <summary>
        /// Each rewrite depends on the shape left by the one before, so the order of these steps
        /// matters. Callers read projection.Select directly, so the final expression must be a
        /// ProjectionExpression.
        /// </summary>
        internal ProjectionExpression MakeProjection(Expression anExpression)
        {
            // Evaluate
            anExpression = Evaluator.Eval(anExpression, this.CanBeEvaluatedLocally);

            // Bind the parameter
            anExpression = QueryBinder.Bind(this, anExpression);

            // Rewrite any aggregate subqueries
            anExpression = AggregateRewriter.Rewrite(anExpression);

            // Ensure only the needed columns are accessed
            anExpression = new UnusedColumnRemover().Remove(anExpression);
            anExpression = RedundantSubqueryRemover.Remove(anExpression);

            // Convert joins into custom joins
            anExpression = CrossApplyRewriter.Rewrite(anExpression);

            // Move order bys to the very end
            anExpression = OrderByRewriter.Rewrite(anExpression);

            // Remove any extra subqueries introduced by order by moving
            anExpression = RedundantSubqueryRemover.Remove(anExpression);

            // Runs last so that constants left by the earlier rewrites become named values, which
            // Translate collects with NamedValueGatherer.
            anExpression = Parameterizer.Parameterize(anExpression);

            return anExpression as ProjectionExpression;
        }

        /// <summary>
        /// Runs raw SQL for nested queries issued by projectors. paramValues is indexed like
        /// paramNames and must be at least as long.
        /// </summary>
        internal object Execute(string sql, string[] paramNames, object[] paramValues, Func<QueryResult, object> fnRead)
        {
            object lResultData = null;
            TableRequestInfoV6 info = new TableRequestInfoV6();
            info.Sql = sql;
            info.Parameters = new DataParameter[(paramNames == null ? 0 : paramNames.Length)];

            for (int i = 0; i <= info.Parameters.Length - 1; i++)
            {
                info.Parameters[i] = new DataParameter() { Name = paramNames[i], Value = paramValues[i] };
            }

            // The request is registered under the name "request". lResultData stays null unless
            // the adapter invokes the callback.
            fDataAdapter.FetchData(new TableRequestInfo[] { info }, new string[] { "request" }, (anIdx, anOffsets, aReader) =>
            {
                var result = new List<object[]>();
                while (aReader.Read())
                {
                    object[] row = new object[(anOffsets == null ? 0 : anOffsets.Length)];

                    for (int cColIdx = 0; cColIdx <= (anOffsets == null ? 0 : anOffsets.Length) - 1; cColIdx++)
                    {
                        // Offsets map reader columns to row positions. With offsets [2,0,1],
                        // reader column 0 lands in row[2], column 1 in row[0] and column 2 in
                        // row[1].
                        row[anOffsets[cColIdx]] = aReader.GetValue(cColIdx);
                    }

                    result.Add(row);
                }

                var r = new CloningQueryResult(result);
                lResultData = fnRead(r);
            });

            return lResultData;
        }

        object IRemoteQueryProvider.Execute(string sql, string[] paramNames, object[] paramValues, Func<QueryResult, object> fnRead)
        {
            return this.Execute(sql, paramNames, paramValues, fnRead);
        }

        /// <summary>
        /// Needs fName and fType set first. It fills fSchema and fProperties in step with each
        /// other and then creates fChanges over the finished schema.
        /// </summary>
        protected void DeriveSchema()
        {
            this.fSchema = new BranoMex.DataAbstract.Schema.SchemaDataTable(this.fName, null);

            fProperties = fType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy);

            int realPropCount = 0;
            for (int idx = 0; idx <= (fProperties == null ? 0 : fProperties.Length) - 1; idx++)
            {
                PropertyInfo prop = fProperties[idx];
                var lName = prop.Name;
                // Properties that are read-only, write-only, indexed or marked
                // IgnorePropertyAttribute are nulled out and get no schema field.
                if (!prop.CanRead || !prop.CanWrite || (prop.GetIndexParameters() != null) && (prop.GetIndexParameters()).Length > 0 || prop.IsDefined(typeof(IgnorePropertyAttribute), false))
                {
                    fProperties[idx] = null;
                }
                else
                {
                    var attrs = prop.GetCustomAttributes(typeof(FieldNameAttribute), false);
                    // The column name is overridden only when exactly one FieldNameAttribute is
                    // present; otherwise the property name is used.
                    if (attrs != null && (attrs).Length == 1)
                        lName = (attrs[0] as FieldNameAttribute).Name;
                    BranoMex.DataAbstract.Schema.SchemaField lField = this.fSchema.Fields.Add(lName);
                    var lAttrsDataType = prop.GetCustomAttributes(typeof(DataTypeAttribute), false);
                    // An explicit DataTypeAttribute wins; otherwise the type is mapped from the
                    // CLR property type.
                    if (lAttrsDataType != null && (lAttrsDataType).Length > 0)
                        lField.DataType = (lAttrsDataType[0] as DataTypeAttribute).DataType;
                    else
                        lField.DataType = BranoMex.DataAbstract.Schema.FieldUtils.TypeToDataType(prop.PropertyType, false);

                    lField.InPrimaryKey = prop.IsDefined(typeof(PrimaryKeyAttribute), false);
                    lField.ServerAutoRefresh = prop.IsDefined(typeof(ServerAutoRefreshAttribute), false);
                    lField.LogChanges = prop.IsDefined(typeof(LogChangesAttribute), false);
                    realPropCount++;
                }
            }

            // Drops the nulled entries so that fProperties holds only kept properties, in the same
            // order their fields were added to the schema. For example, 5 properties with 2
            // rejected give a 3-element array. MergeChanges relies on this alignment when it uses
            // a schema field index to pick a property.
            if ((realPropCount != (fProperties == null ? 0 : fProperties.Length)))
            {
                var lt = new PropertyInfo[realPropCount];
                realPropCount = 0;

                for (int idx = 0; idx <= (fProperties == null ? 0 : fProperties.Length) - 1; idx++)
                {
                    if (fProperties[idx] != null)
                    {
                        lt[realPropCount] = fProperties[idx];
                        realPropCount++;
                    }

                }

                fProperties = lt;

            }

            this.fChanges = new Delta(this.fSchema);
        }

        /// <summary>
        /// fType must be set before the attribute lookup, and fName before DeriveSchema, which
        /// names the schema after it.
        /// </summary>
        public RemoteTable(LinqDataAdapter aDataAdapter)
        {
            this.fOriginalChanges = new List<DeltaOrigin<T>>();
            this.fIdentity = new IdentitySequence();

            // The query tree's root is a constant holding this table, and the table is its own
            // provider. CanBeEvaluatedLocally uses this to keep that root unevaluated.
            this.fExpression = Expression.Constant(this);
            this.fProvider = this;

            this.fType = typeof(T);

            var lAttrs = fType.GetCustomAttributes(typeof(TableNameAttribute), true);
            // Inherited attributes are included, but there must be exactly one; zero or several
            // throw LinqException.
            if (lAttrs == null || (lAttrs).Length != 1)
                throw new LinqException(string.Concat(typeof(T).ToString(), " does not have a TableNameAttribute attribute"));
            this.fName = (lAttrs[0] as TableNameAttribute).Name;
            this.fDataAdapter = aDataAdapter;
            this.DeriveSchema();
        }

        public override string ToString()
        {
            return typeof(T).ToString();
        }

        /// <summary>
        /// With no changes, the original list is simply cleared.
        /// </summary>
        public void MergeChanges()
        {
            if (this.fChanges.Count == 0)
            {
                this.fOriginalChanges.Clear();
                return;
            }

            //locate field idx by primary key or logget fields
            BranoMex.DataAbstract.Schema.SchemaField[] pkFields = fSchema.Fields.GetPrimaryKeyFields();

            // Without primary key fields, the logged fields serve as the match key.
            if ((pkFields == null ? 0 : pkFields.Length) == 0)
                pkFields = fSchema.Fields.GetLoggedFields();

            var key = new List<KeyValuePair<int, object>>(pkFields.Count());

            //foreach change select one record from the original table
            for (int cDelIdx = 0; cDelIdx <= this.fChanges.Count - 1; cDelIdx++)
            {
                DeltaChange delta = this.fChanges.Changes[cDelIdx];
                int cFldIdx;
                object val;
                DeltaOrigin<T> item;

                key.Clear();
                if ((pkFields == null ? 0 : pkFields.Length) > 0)
                {
                    for (cFldIdx = 0; cFldIdx <= (pkFields == null ? 0 : pkFields.Length) - 1; cFldIdx++)
                    {
                        // Key values come from each change's old values. They are paired with the
                        // field's position in the delta value array, which is the index
                        // SelectField reads from the original change.
                        val = delta.OldValues.Values[pkFields[cFldIdx].Name];
                        key.Add(new KeyValuePair<int, object>(this.fChanges.GetFieldIndexInValueArray(pkFields[cFldIdx].Name), val));
                    }
                }

                item = this.SelectField(key);

                // Throwing here skips the final Clear, so fOriginalChanges keeps its entries.
                if (item == null)
                    throw new DAException("Cannot locate original row for delta '{0}'", this.TableName);

                // Only confirmed changes are applied. Other statuses and confirmed deletes leave
                // the entity untouched.
                switch (delta.Status)
                {
                    case ChangeStatus.Confirmed:
                        {
                            switch (delta.Type)
                            {
                                case ChangeType.Update:
                                case ChangeType.Insert:
                                    {
                                        //apply the logged changes to the delta
                                        //the logged changes are usually the result of server side logic

                                        var lLogFields = delta.Delta.Schema.Fields.GetLoggedFields();
                                        for (int fldIdx = 0; fldIdx <= (lLogFields == null ? 0 : lLogFields.Length) - 1; fldIdx++)
                                        {
                                            // The schema field index is also the index into
                                            // fProperties because of the compaction in
                                            // DeriveSchema.
                                            int fieldPropertyIdx =
                                                (fSchema.Fields.IndexOf(lLogFields[fldIdx]));
                                            PropertyInfo fieldProperty =
                                                fProperties[fieldPropertyIdx];
                                            // Writes the server-returned value onto the entity
                                            // instance held by the matched DeltaOrigin.
                                            fieldProperty.SetValue(item.Table, delta.NewValues.Values[fldIdx], new object[0]);
                                        }
                                        break;
                                    }
                                case ChangeType.Delete:
                                    break;
                            }
                            break;
                        }
                }

            }

            this.fOriginalChanges.Clear();
        }

        /// <summary>
        /// Runs the same pipeline as Translate but returns only the SQL text, without parameters or
        /// request info.
        /// </summary>
        public string GetQueryText(Expression anExpression)
        {
            ProjectionExpression projection = this.MakeProjection(anExpression);
            return new QueryFormatter().Format(projection.Select);
        }

        public object Execute(Expression anExpression, DataParameter[] aParameters)
        {
            // A non-null result from the adapter's async check is returned as is, and no request
            // is sent.
            object lRes = fDataAdapter.CheckAsyncResult(anExpression);
            if (lRes != null)
                return lRes;

            object lResultData = null;

            var request = Translate(anExpression);

            if (aParameters != null)
            {
                if (request.RequestInfo.Parameters != null)
                    request.RequestInfo.Parameters = (request.RequestInfo.Parameters).Union(aParameters).ToArray();
                else
                    request.RequestInfo.Parameters = aParameters;
            }

            // The single request is fetched under the table name chosen by Translate. FillMethod
            // turns the reader into the result, which is returned once FetchData finishes.
            fDataAdapter.FetchData(new TableRequestInfo[] { request.RequestInfo }, new string[] { request.TableName }, delegate (int anIdx, Int32[] anOffsets, System.Data.IDataReader aReader) {
                lResultData = fDataAdapter.FillMethod(anOffsets, aReader, request, anExpression);
            });
            return lResultData;
        }

        public object Execute(Expression anExpression)
        {
            return Execute(anExpression, null);
        }

        /// <summary>
        /// The element type of the expression picks the closed RemoteTableQuery type. For example,
        /// an IQueryable&lt;Customer&gt; expression yields RemoteTableQuery&lt;Customer&gt; bound
        /// to this provider.
        /// </summary>
        public IQueryable CreateQuery(Expression anExpression)
        {
            Type elType = anExpression.Type;
            elType = Utilities.GetElementType(elType);
            try
            {
                Type queryType = typeof(RemoteTableQuery<>).MakeGenericType(elType);
                return (IQueryable)Activator.CreateInstance(queryType, new object[] { this, anExpression });


            }
            catch (System.Reflection.TargetInvocationException tie)
            {
                // Rethrows the constructor's own exception instead of the reflection wrapper.
                throw tie.InnerException;
            }
        }

        public IQueryable<S> CreateQuery<S>(Expression anExpression)
        {
            return new RemoteTableQuery<S>(this, anExpression);
        }

        /// <summary>
        /// Row edits are delegated to the data adapter, which produces the DeltaChange.
        /// </summary>
        public DeltaChange InsertRow(T Data)
        {
            return this.fDataAdapter.InsertRow<T>(Data);
        }

        public DeltaChange DeleteRow(T Data)
        {
            return this.fDataAdapter.DeleteRow<T>(Data);
        }

        public DeltaChange UpdateRow(T OriginalData, T NewData)
        {
            return this.fDataAdapter.UpdateRow<T>(OriginalData, NewData);
        }

        public DeltaChange UpdateRow(T Data)
        {
            return fDataAdapter.UpdateRow<T>(Data);
        }

        public T CloneTable(T aInput)
        {
            return fDataAdapter.CloneTable<T>(aInput);
        }

        /// <summary>
        /// Only properties kept by DeriveSchema are considered, so ignored or read-only properties
        /// with RelationAttribute are not returned.
        /// </summary>
        public PropertyInfo[] GetPropertiesWithRelation()
        {
            List<PropertyInfo> result = new List<PropertyInfo>();

            for (int idx = 0; idx <= (fProperties == null ? 0 : fProperties.Length) - 1; idx++)
            {
                PropertyInfo prop = fProperties[idx];
                if (prop.IsDefined(typeof(RelationAttribute), false))
                    result.Add(prop);
            }
            return result.ToArray();
        }

        public Type ElementType()
        {
            return fType;
        }

        /// <summary>
        /// In schema field order, with rejected properties removed.
        /// </summary>
        internal PropertyInfo[] Properties
        {
            get { return fProperties; }
        }

        protected string TableName
        {
            get { return fName; }
        }

        public BranoMex.DataAbstract.Schema.SchemaDataTable Schema
        {
            get { return fSchema; }
        }

        public Delta Changes
        {
            get { return fChanges; }
        }

        public List<DeltaOrigin<T>> OriginalChanges
        {
            get { return fOriginalChanges; }
        }
    }
}
