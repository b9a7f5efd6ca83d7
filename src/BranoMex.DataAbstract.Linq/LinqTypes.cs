/*
 * Defines the shared vocabulary of a LINQ layer that turns expression trees into remote queries:
 * enums for aggregates, join kinds, ordering and projection modes, custom expression node kinds,
 * and the provider and table interfaces. RemoteTableQuery<T> is the IQueryable handed to callers.
 * It holds a provider and an expression, and enumerating it or calling ToString passes that
 * expression to the provider to run it or to render the query text.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Linq;
using System.Linq.Expressions;
using BranoMex.DataAbstract;
using System.Data.Common;
using BranoMex.DataAbstract.Schema;
using System.Collections;

#endregion

namespace BranoMex.DataAbstract.Linq
{
	public enum AggregateType
	{
		Count,
		Min,
		Max,
		Sum,
		Average
	}

	internal interface IDAApplyChangesCallback
	{
    void OnApplyChanges(LinqDataAdapter aSender);
	}

	public interface IRemoteQueryProvider : IQueryProvider
	{
		string GetQueryText(Expression anExpression);
		object Execute(string sql, string[] paramNames,  object[] paramValues, Func<QueryResult, object> fnRead);
		Type ElementType();
	}

	internal interface IRemoteTable : IQueryable
	{
		void MergeChanges();
		RequestData Translate(Expression anExpression);
		bool CanBeEvaluatedLocally(Expression anExpression);
		PropertyInfo[] GetPropertiesWithRelation();
		string TableName
		{ get; }
		SchemaDataTable Schema
		{ get; }
		Delta Changes
		{ get; }
		PropertyInfo[] Properties
		{ get; }
	}

	public interface IRemoteTableQuery
	{
		System.Collections.IEnumerable GetEnumerable();
	}

	enum Indentation
	{
		Same,
		Inner,
		Outer
	}

	public enum JoinType
	{
		CrossJoin,
		InnerJoin,
		CrossApply,
		OuterApply,
		LeftOuter
	}

	/// <summary>
	/// This funny looking enum was taken from https://msdn.microsoft.com/en-us/library/bb882521.aspx
	/// (first block, "Custom Expression Node Types"), as the number was out of bounds of the ExpressionType enum.
	/// </summary>
	public enum LinqExpressionType
	{
		Table = 65535,
		Column = 65536,
		Select = 65537,
		Projection = 65538,
		Join = 65539,
		Aggregate = 65540,
		Scalar = 65541,
		Exists = 65542,
		In = 65543,
		Grouping = 65544,
		AggregateSubquery = 65545,
		IsNull = 65546,
		Between = 65547,
		RowCount = 65548,
		NamedValue = 65549,
		OuterJoined = 65550
	}

	public delegate void OnApplyChangesHandler(LinqDataAdapter aSender, EventArgs e);

	public enum OrderType
	{
		Ascending,
		Descending
	}

	public enum ProjectionMode
	{
		None,
		First,
		FirstOrDefault,
		Single,
		SingleOrDefault
	}

	public enum SpecialExpressionType
	{
		None,
		First,
		FirstOrDefault,
		Single,
		SingleOrDefault
	}

	public partial class RemoteTableQuery<T> : IRemoteTableQuery, IOrderedQueryable<T>
	{
		public RemoteTableQuery()
		{
		}

		/// <summary>
		/// Both arguments are checked here, so instances built through this constructor always have
		/// a provider and an expression for enumeration and ToString.
		/// </summary>
		public RemoteTableQuery(IRemoteQueryProvider aProvider, Expression aExpression)
		{
			if (aProvider == null)
				throw new ArgumentNullException("aProvider");
			if (aExpression == null)
				throw new ArgumentNullException("aExpression");
			fProvider = aProvider;
			fExpression = aExpression;
		}

		/// <summary>
		/// The query runs again on every call, and the result is cast with "as", so a provider
		/// result that is not enumerable comes back as null.
		/// </summary>
		public System.Collections.IEnumerable GetEnumerable()
		{
			return fProvider.Execute(fExpression) as System.Collections.IEnumerable;
		}

		/// <summary>
		/// Each enumeration re-executes the query through the provider. The provider's result must
		/// implement IEnumerable&lt;T&gt;, because the "as" cast otherwise yields null before
		/// GetEnumerator is called.
		/// </summary>
		public IEnumerator<T> GetEnumerator()
		{
			return (fProvider.Execute(fExpression) as IEnumerable<T>).GetEnumerator();
		}

		public System.Collections.IEnumerator GetEnumerator2()
		{
			return (fProvider.Execute(fExpression) as System.Collections.IEnumerable).GetEnumerator();
		}

		/// <summary>
		/// Non-generic enumeration goes through GetEnumerator2. That method only needs the result
		/// to be a non-generic IEnumerable, not an IEnumerable&lt;T&gt;.
		/// </summary>
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator2();
		}

    /// <summary>
    /// Returns the text the provider generates for the expression, without executing the query.
    /// </summary>
    public override string ToString()
		{
			return fProvider.GetQueryText(fExpression);
		}

		IQueryProvider IQueryable.Provider
		{ get { return fProvider; } }

		Expression IQueryable.Expression
		{ get { return fExpression; } }

		/// <summary>
		/// Reports T as the element type whatever the provider's own ElementType() returns.
		/// </summary>
		Type IQueryable.ElementType
		{ get { return typeof(T); } }
	}
}
