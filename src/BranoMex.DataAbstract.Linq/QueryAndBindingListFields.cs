/*
 * Declares the fields of partial query, insert and binding-list classes: the query keeps its
 * provider and expression, the insert worker and binding list keep their remote table. The binding
 * list exposes its IgnoreChange through the non-generic IDABindingList, so code without the row
 * type can switch it.
 */
using System.Collections;
using System.Linq.Expressions;

namespace BranoMex.DataAbstract.Linq
{
    public partial class RemoteTableQuery<T>
    {
        protected IRemoteQueryProvider fProvider;
        protected Expression fExpression;
    }

    internal partial class InsertWorker<T>
    {
        private RemoteTable<T> fTable;
    }

    public partial class DABindingList<T>
    {
        private RemoteTable<T> fTable;

        bool IDABindingList.IgnoreChange
        {
            get { return IgnoreChange; }
            set { IgnoreChange = value; }
        }
    }

    /// <summary>
    /// A DABindingList of any row type: filled with change tracking switched off.
    /// </summary>
    public interface IDABindingList : IList
    {
        bool IgnoreChange { get; set; }
    }
}
