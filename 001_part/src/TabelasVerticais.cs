namespace TabelasVerticais {
    using BranoMex.DataAbstract.Linq;
    using BranoMex.DataAbstract.Schema;
    
    // The tables of the schema PluginExportacaoJalberio, as the LINQ client sees them.
    [TableName("MacroGravar")]
    public class MacroGravar {
        [PrimaryKey, LogChanges, DataType(DataType.AutoInc)]
        public int CODIGO { get; set; }
        [LogChanges]
        public string DESCRICAO { get; set; }
    }
    
    [TableName("MacrosPendentesAtualizar")]
    public class MacrosPendentesAtualizar {
        [PrimaryKey, LogChanges, DataType(DataType.AutoInc)]
        public int CODIGO { get; set; }
        [LogChanges]
        public string DESCRICAO { get; set; }
    }
    
    [TableName("MacrosPendentesCarregar")]
    public class MacrosPendentesCarregar {
        [PrimaryKey, LogChanges, DataType(DataType.AutoInc)]
        public int CODIGO { get; set; }
        [LogChanges]
        public string DESCRICAO { get; set; }
    }
}
