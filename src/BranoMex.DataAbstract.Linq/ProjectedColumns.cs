/*
 * Pairs a projector expression with the column declarations it reads. Both are stored once by the
 * constructor in readonly fields, with no copying. The properties hand back the same references.
 */
namespace BranoMex.DataAbstract.Linq
{
    using global::System;
    using global::System.Collections.Generic;
    using BranoMex.DataAbstract.Linq;
    using global::System.Collections.ObjectModel;
    using global::System.ComponentModel;
    using global::System.Linq.Expressions;
    using global::System.Runtime.CompilerServices;

    internal class ProjectedColumns
    {
        // Fields
        private readonly System.Linq.Expressions.Expression fProjector;
        /// <summary>
        /// The collection is read-only to callers, but it is the instance passed to the
        /// constructor.
        /// </summary>
        private readonly ReadOnlyCollection<ColumnDeclaration> fColumns;

        // Methods
        public ProjectedColumns(System.Linq.Expressions.Expression aProjector, ReadOnlyCollection<ColumnDeclaration> aColumns)
        {
            this.fProjector = aProjector;
            this.fColumns = aColumns;
        }

        // Properties
        public System.Linq.Expressions.Expression Projector
        {
            get
            {
                return this.fProjector;
            }
        }

        public ReadOnlyCollection<ColumnDeclaration> Columns
        {
            get
            {
                return this.fColumns;
            }
        }
    }
}
