using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using BranoMex.DataAbstract.Schema;

namespace BranoMex.DataAbstract.Linq
{
    public partial class RemoteTable<T>
    {
        internal LinqDataAdapter fDataAdapter;
        internal PropertyInfo[] fProperties;
        internal IdentitySequence fIdentity;
        List<DeltaOrigin<T>> fOriginalChanges;
        Type fType;
        string fName;
        SchemaDataTable fSchema;
        Delta fChanges;

        internal Expression Expression => 
            fExpression;

        string IRemoteTable.TableName => 
            fName;

        PropertyInfo[] IRemoteTable.Properties => 
            fProperties;

        /// <summary>
        /// The untyped result is cast to the requested type, which throws InvalidCastException when
        /// they do not match.
        /// </summary>
        TResult IQueryProvider.Execute<TResult>(Expression anExpression) => 
            (TResult)Execute(anExpression);
    }

    /// <summary>
    /// A row object and the change that tracks it.
    /// </summary>
    public class DeltaOrigin<T>
    {
        readonly T fTable;
        readonly DeltaChange fOriginalChange;

        public DeltaOrigin(T aTable, DeltaChange anOriginalChange)
        {
            fTable = aTable;
            fOriginalChange = anOriginalChange;
        }

        public T Table => 
            fTable;

        public DeltaChange OriginalChange => 
            fOriginalChange;
    }

    /// <summary>
    /// Temporary keys (-1, -2, ...) for new rows of an auto-increment key, until the server gives the real ones.
    /// </summary>
    internal class IdentitySequence
    {
        long fLast;

        /// <summary>
        /// fLast starts at 0 and each call decrements it first, so keys never collide with positive
        /// server keys.
        /// </summary>
        public long GetNextValue() => 
            --fLast;
    }
}
