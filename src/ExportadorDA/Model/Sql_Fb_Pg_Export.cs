/*
 * Holds the SQL text the exporter runs against its vertical-table schema. Each nested static class
 * exposes one read-only Sql property that builds a fresh query string on every read. Only the
 * export-history query (and the esqueleto shape) branches on
 * APIExportador.Config.Configuracao.isFirebird; the other queries are shared by both dialects.
 * Several queries use named parameters (@codigo_tabela, @codigo_pacote, @codigo_grupo,
 * @codigo_transportador) that the caller must bind before running them. Nearly every query keeps
 * only rows whose apagado column equals 'F', on each joined table.
 */
namespace ExportadorDA.Model
{
    public static class Sql_Fb_Pg_Export
    {
        /// <summary>
        /// Yields one row per live vertical table: that table's latest export entry that is not
        /// deleted and does not have status 3.
        /// </summary>
        public static class ExportadorHistorico
        {
            public static string Sql
            {
                get
                {
                    string sql = string.Empty;
                    // The two dialects need different row-limiting syntax in the correlated
                    // subquery, so the literal is chosen at read time from the configuration flag.
                    if (APIExportador.Config.Configuracao.isFirebird)
                    {
                        // Firebird form, using "first 1". For a table with export rows 10 (status
                        // 2), 11 (deleted) and 12 (status 3), the subquery returns 10, so row 10
                        // is joined. A table with no qualifying row drops out, because the
                        // equality against an empty subquery never matches.
                        sql = @"
                        select
                            tve.codigo,
                            tv.codigo as codigo_tabela,
                            tve.data_hora,
                            tve.registro_inicial,
                            tve.registro_final,
                            tve.status,
                            tve.codigo_regra,
                            tve.mensagem_erro,
                            tve.identificador_tarefa,
                            tve.identificador_lote,
                            tve.apagado
                        from
                            tabelas_verticais tv
                            inner join tab_vert_exportacao tve on tve.codigo_tabela = tv.codigo
                        where
                            tv.apagado = 'F'
                            and tve.codigo = (
                                select first 1
                                    codigo
                                from
                                    tab_vert_exportacao tve_
                                where
                                    tve_.codigo_tabela = tv.codigo
                                    and tve_.apagado = 'F'
                                    and tve_.status <> 3
                                order by codigo desc
                                )
                        ";
                    }
                    else
                    {
                        // PostgreSQL form of the same query, with "limit 1" after the order by
                        // instead of "first 1". The result columns and their order match the
                        // Firebird form, so one reader can consume either.
                        sql = @"
                        select
                            tve.codigo,
                            tv.codigo as codigo_tabela,
                            tve.data_hora,
                            tve.registro_inicial,
                            tve.registro_final,
                            tve.status,
                            tve.codigo_regra,
                            tve.mensagem_erro,
                            tve.identificador_tarefa,
                            tve.identificador_lote,
                            tve.apagado
                        from
                            tabelas_verticais tv
                            inner join tab_vert_exportacao tve on tve.codigo_tabela = tv.codigo
                        where
                            tv.apagado = 'F'
                            and tve.codigo = (
                                select tve_.codigo
                                    from tab_vert_exportacao tve_
                                    where  tve_.codigo_tabela = tv.codigo
                                    and tve_.apagado = 'F'
                                    and tve_.status <> 3
                                order by codigo desc
                                limit 1            
                                )      
                        ";
                    }

                    return sql;
                }
            }
        }

        /// <summary>
        /// Lists export rules joined to their package. A rule is returned only when both the rule
        /// and its package have apagado = 'F'. The vertical table the rule points at is not checked
        /// here.
        /// </summary>
        public static class ExportadorRegras
        {
            public static string Sql
            {
                get
                {
                    string sql =
                    @"
                    select
                        tvr.codigo,
                        tvr.codigo_tabela,
                        tvr.codigo_pacote,
                        tvr.codigo_tipo,
                        tvr.hora,
                        tvr.dia_mes,
                        tvr.dia_semana,
                        tvr.intervalo_pooling,
                        tvr.tamanho_lote,
                        tvr.apagado,
                        tvr.ultima_verificacao,
                        tvr.data_execucao,
                        tvr.identificador_tarefa
                    from
                        tab_vert_regra_exp tvr
                    inner join
                        tab_pacote_exportacao tpe on tpe.codigo = tvr.codigo_pacote
                    where
                        tvr.apagado = 'F' and
                        tpe.apagado = 'F'
                    ";
                    return sql;
                }
            }
        }

        public static class ExportadorPacoteExportacao
        {
            public static string Sql
            {
                get
                {
                    // The aliases cod_/apagado_tab_pac_exp and cod_/apagado_tab_pac_tab_vert keep
                    // the same-named codigo and apagado columns of the two joined tables apart in
                    // the result. Ordering by sequencia gives the order in which the package lists
                    // its tables. A package with no live table links returns no rows at all,
                    // because of the inner join.
                    string sql =
                    @"
                    select
                        tpe.codigo as cod_tab_pac_exp ,
                        tpe.descricao,
                        tpe.apagado as apagado_tab_pac_exp,
                        tptv.codigo as cod_tab_pac_tab_vert,
                        tptv.codigo_tabela,
                        tptv.sequencia,
                        tptv.apagado as apagado_tab_pac_tab_vert,
                        tpe.codigo_transportador
                    from
                        tab_pacote_exportacao tpe
                    inner join
                        tab_pacote_tabelas_verticais tptv on tpe.codigo = tptv.codigo_pacote
                    where
                        tpe.codigo = @codigo_pacote
                        and tpe.apagado = 'F'
                        and tptv.apagado = 'F'
                    order by
                        tptv.sequencia
                        ";
                    return sql;
                }
            }
        }

        /// <summary>
        /// Reads every live script of every live vertical table in one query, along with the owning
        /// table's codigo_empresa. Ordering by table codigo and then script codigo keeps each
        /// table's scripts contiguous, so a reader can group them in a single pass.
        /// </summary>
        public static class ExportadorScripts
        {
            public static string Sql
            {
                get
                {
                    string sql = @"
                    select
                        tvs.codigo,
                        tvs.codigo_tabela,
                        tvs.codigo_tipo,
                        tvs.descricao,
                        tvs.script,
                        tvs.apagado,
                        tv.codigo_empresa
                    from
                        tabelas_verticais tv
                    inner join
                        tab_vert_scripts tvs on tv.codigo = tvs.codigo_tabela
                    where
                        tv.apagado = 'F'
                        and tvs.apagado = 'F'
                    order by
                        tv.codigo, tvs.codigo
                    ";
                    return sql;
                }
            }
        }

        public static class ExportadorTabela
        {
            public static string Sql
            {
                get
                {
                    // Field columns are aliased (codigo_campo, descricao_campo) so they don't
                    // collide with the table's own codigo and descricao. A live table with no live
                    // fields yields no rows, because of the inner join.
                    string sql =
                    @"
                    select
                        tv.codigo,
                        tv.descricao,
                        tv.codigo_tipo,
                        tv.fisica,
                        tvc.codigo as codigo_campo,
                        tvc.descricao as descricao_campo,
                        tvc.codigo_campo_tipo,
                        tvc.mascara,
                        tvc.tamanho,
                        tvc.casas_decimais,
                        tvc.nome_amigavel,
                        tvc.script,
                        tvc.exclusivo,
                        tvc.visivel,
                        tvc.obrigatorio,
                        tvc.label
                    from
                        tabelas_verticais tv
                        inner join tab_vert_campos tvc on tvc.codigo_tabela = tv.codigo
                    where
                        tv.codigo = @codigo_tabela
                        and tv.apagado = 'F'
                        and tvc.apagado = 'F'
                    order by
                        tv.codigo, tvc.codigo
                        ";
                    return sql;
                }
            }
        }

        /// <summary>
        /// Reads stored values of one table from the repository, joined to their field definitions
        /// so that values of deleted fields are left out.
        /// </summary>
        public static class ExportadorRegistros
        {
            public static string Sql
            {
                get
                {
                    // The strict "codigo_grupo > @codigo_grupo" filter lets the caller resume
                    // after the last group it processed. With @codigo_grupo = 5, groups 6, 7 and
                    // onward come back, and group 5 is excluded. Ordering by group and then codigo
                    // keeps each group's values together for row-by-row assembly.
                    string sql =
                    @"
                    select
                        tvr.codigo,
                        tvr.codigo_controle,
                        tvr.codigo_grupo,
                        tvr.codigo_pk_pai,
                        tvr.codigo_campo,
                        tvr.codigo_tabela,
                        tvr.valor_string,
                        tvr.valor_inteiro,
                        tvr.valor_float,
                        tvr.valor_datetime,
                        tvr.apagado
                    from
                        tab_vert_repositorio tvr
                    inner join
                          tab_vert_campos tvc on tvc.codigo = tvr.codigo_campo
                    where
                        tvr.codigo_tabela = @codigo_tabela
                        and tvr.codigo_grupo > @codigo_grupo
                        and tvr.apagado = 'F'
                        and tvc.apagado = 'F'
                    order by
                        tvr.codigo_grupo, tvr.codigo
                        ";
                    return sql;
                }
            }
        }

        public static class ExportadorTransportador
        {
            public static string Sql
            {
                get
                {
                    // "where 1=1" lets every real condition begin with "and", so conditions can be
                    // added or removed without touching the first one.
                    string sql =
                    @"
                    select
                       codigo,
                       codigo_empresa,
                       codigo_tipo,
                       url_servico,
                       usuario,
                       senha
                    from
                       tab_vert_transportador
                    where 1=1
                       and codigo = @codigo_transportador
                       and apagado = 'F'
                    ";
                    return sql;
                }
            }
        }

        /// <summary>
        /// Has the same per-dialect shape as ExportadorHistorico: the configuration flag picks one
        /// of two literals, which are then returned.
        /// </summary>
        public static class esqueleto
        {
            public static string Sql
            {
                get
                {
                    string sql = string.Empty;
                    if (APIExportador.Config.Configuracao.isFirebird)
                    {
                        sql = @"
                        ";
                    }
                    else
                    {
                        sql = @"
                        ";
                    }
                    return sql;
                }
            }
        }
    }
}
