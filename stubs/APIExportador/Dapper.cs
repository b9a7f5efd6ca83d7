// Stand-in for the exporter host's API (APIExportador.Dapper): connections and SQL helpers, the work done by Dapper.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using APIExportador.Config;
using Dapper;
using FirebirdSql.Data.FirebirdClient;
using Npgsql;

namespace APIExportador.Dapper
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TableNameAttribute : Attribute
    {
        public string Name { get; set; }
    }

    public class DapperConFactory
    {
        public const string FirebirdPadrao = "DataSource=localhost;Port=3050;Database=/var/lib/firebird/3.0/data/backend.fdb;User=BACKEND;Password=backend;Charset=UTF8";
        public const string PostgresPadrao = "Host=localhost;Port=5432;Database=backend;Username=backend;Password=backend";

        public IDbConnection Con
        {
            get
            {
                if (Configuracao.isFirebird)
                    return new FbConnection(Environment.GetEnvironmentVariable("BACKEND_FIREBIRD") ?? FirebirdPadrao);
                return new NpgsqlConnection(Environment.GetEnvironmentVariable("BACKEND_POSTGRES") ?? PostgresPadrao);
            }
        }
    }

    public abstract class RepositoryDapper
    {
        public abstract IDbConnection NewConnection { get; }

        public IEnumerable<T> SelectSql<T>(string sql, object param)
        {
            using (var lCon = NewConnection)
                return lCon.Query<T>(sql, param).ToList();
        }

        public IEnumerable<TReturn> SelectSql<TFirst, TSecond, TReturn>(string sql, Func<TFirst, TSecond, TReturn> map, object param, string splitOn)
        {
            using (var lCon = NewConnection)
                return lCon.Query(sql, map, param, splitOn: splitOn).ToList();
        }

        private static string TableName<T>()
        {
            return typeof(T).GetCustomAttribute<TableNameAttribute>()?.Name ?? typeof(T).Name;
        }

        // INSERT into T's table of the properties of param
        public string MakeSqlInsert<T>(object param)
        {
            var lNames = param.GetType().GetProperties().Select(p => p.Name).ToList();
            return $"INSERT INTO {TableName<T>()} ({string.Join(", ", lNames)}) VALUES ({string.Join(", ", lNames.Select(n => "@" + n))})";
        }

        // DELETE from T's table, of that company where codigoEmpresa is not 0
        public string MakeSqlDelete<T>(int codigoEmpresa)
        {
            var lSql = $"DELETE FROM {TableName<T>()}";
            return codigoEmpresa == 0 ? lSql : lSql + " WHERE codigoempresa = " + codigoEmpresa;
        }

        public int ExecutaSql(IDbConnection con, string sql, object param, IDbTransaction transaction)
        {
            return con.Execute(sql, param, transaction);
        }

        public void ExecutaSqlTransaction(string sql, object param)
        {
            ExecutaMultiplosSqlTransaction(new[] { sql }, param);
        }

        public void ExecutaMultiplosSqlTransaction(string[] sqls, object param)
        {
            using (var lCon = NewConnection)
            {
                lCon.Open();
                using (var lTransaction = lCon.BeginTransaction())
                {
                    foreach (var lSql in sqls)
                        lCon.Execute(lSql, param, lTransaction);
                    lTransaction.Commit();
                }
            }
        }
    }
}
