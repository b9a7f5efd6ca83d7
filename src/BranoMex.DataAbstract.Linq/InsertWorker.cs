/*
 * Keeps a pending change's new values in step with its item: Changed is a PropertyChanged handler
 * that copies the changed property's value into the change. It then runs the script provider's
 * BeforePost on the change when InitScriptProvider reports a provider.
 */
namespace BranoMex.DataAbstract.Linq
{
    using global::System;
    using global::System.Collections.Generic;
    using BranoMex.DataAbstract.Linq;
    using BranoMex.DataAbstract.Schema;
    using global::System.ComponentModel;
    using global::System.Threading;

    internal partial class InsertWorker<T> where T: class, new()
    {
        // Fields
        private T fData;
        private DeltaChange fChange;

        // Methods
        public InsertWorker(T aData, RemoteTable<T> aTable, DeltaChange aChange)
        {
            this.fData = aData;
            this.fTable = aTable;
            this.fChange = aChange;
        }

        public void Changed(object sender, PropertyChangedEventArgs args)
        {
            // The property's position selects the schema field at the same position; an unknown
            // name gives -1, so no value is copied, but BeforePost still runs.
            int propertyIndex = Array.FindIndex(this.fTable.Properties, p => p.Name == args.PropertyName);
            int index = (propertyIndex < 0) ? -1 : this.fChange.Delta.GetFieldIndexInValueArray(this.fTable.Schema.Fields[propertyIndex].Name);
            if (index >= 0)
            {
                this.fChange.NewValues.set_Values(index, this.fTable.Properties[propertyIndex].GetValue(this.fData, null));
            }
            if (this.fTable.fDataAdapter.InitScriptProvider())
            {
                this.fTable.fDataAdapter.ScriptProvider.BeforePost(this.fChange);
            }
        }
    }
}
