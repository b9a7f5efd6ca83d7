namespace BranoMex.DataAbstract.Linq
{
    using global::System;
    using global::System.Collections.Generic;
    using BranoMex.DataAbstract.Linq;
    using global::System.Collections.ObjectModel;
    using global::System.ComponentModel;
    using global::System.Linq.Expressions;
    using global::System.Runtime.CompilerServices;
    using global::System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Auto, CharSet=CharSet.Auto)]
    internal class ProjectedColumns
    {
        // Fields
        private readonly System.Linq.Expressions.Expression aProjector;
        private readonly ReadOnlyCollection<ColumnDeclaration> aColumns;

        // Methods
        public ProjectedColumns(System.Linq.Expressions.Expression aProjector, ReadOnlyCollection<ColumnDeclaration> aColumns)
        {
            this.aProjector = aProjector;
            this.aColumns = aColumns;
        }

        // Properties
        public System.Linq.Expressions.Expression Projector
        {
            get
            {
                return this.aProjector;
            }
        }

        public ReadOnlyCollection<ColumnDeclaration> Columns
        {
            get
            {
                return this.aColumns;
            }
        }
    }
}
