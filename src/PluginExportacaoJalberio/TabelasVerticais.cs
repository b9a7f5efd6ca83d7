/*
 * Declares one row class per table of the schema, each with an auto-increment primary key CODIGO
 * and a text DESCRICAO, both marked for change logging. The attributes give the LINQ client each
 * table's name, key and column kind, while every setter goes through Tabela.Set, which raises the
 * change event.
 */
namespace TabelasVerticais {
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using BranoMex.DataAbstract.Linq;
    using BranoMex.DataAbstract.Schema;
    
    // The tables of the schema PluginExportacaoJalberio, as the LINQ client sees them: a value set on a row raises
    // PropertyChanged, by which the client tracks the edit.
    public abstract class Tabela : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// CallerMemberName fills in the name of the property whose setter calls this.
        /// </summary>
        protected void Set<T>(ref T aField, T aValue, [CallerMemberName] string aProperty = null) {
            // Object.Equals treats two nulls as equal and compares values, so setting "A" over "A"
            // raises no event and is not tracked as an edit.
            if (Equals(aField, aValue))
                return;
            aField = aValue;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(aProperty));
        }
    }
    
    [TableName("MacroGravar")]
    public class MacroGravar : Tabela {
        private int fCODIGO;
        private string fDESCRICAO;
        /// <summary>
        /// The key is filled in by the database on insert.
        /// </summary>
        [PrimaryKey, LogChanges, DataType(DataType.AutoInc)]
        public int CODIGO { get { return fCODIGO; } set { Set(ref fCODIGO, value); } }
        [LogChanges]
        public string DESCRICAO { get { return fDESCRICAO; } set { Set(ref fDESCRICAO, value); } }
    }
    
    [TableName("MacrosPendentesAtualizar")]
    public class MacrosPendentesAtualizar : Tabela {
        private int fCODIGO;
        private string fDESCRICAO;
        [PrimaryKey, LogChanges, DataType(DataType.AutoInc)]
        public int CODIGO { get { return fCODIGO; } set { Set(ref fCODIGO, value); } }
        [LogChanges]
        public string DESCRICAO { get { return fDESCRICAO; } set { Set(ref fDESCRICAO, value); } }
    }
    
    [TableName("MacrosPendentesCarregar")]
    public class MacrosPendentesCarregar : Tabela {
        private int fCODIGO;
        private string fDESCRICAO;
        [PrimaryKey, LogChanges, DataType(DataType.AutoInc)]
        public int CODIGO { get { return fCODIGO; } set { Set(ref fCODIGO, value); } }
        [LogChanges]
        public string DESCRICAO { get { return fDESCRICAO; } set { Set(ref fDESCRICAO, value); } }
    }
}
