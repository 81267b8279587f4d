// Stand-in for Microsoft SQL Server (see ../../README.md): not the real server. This file is the
// contract between the TDS front end (Tds.cs) and the T-SQL engine (Engine*.cs).
using System.Collections.Generic;

namespace SqlServerStandIn
{
    /// <summary>SQL types a result column may have; maps onto the TDS types the front end writes.</summary>
    public enum ColumnKind { NVarChar, Int, BigInt, Decimal, Float, DateTime, Bit }

    public sealed class ResultColumn
    {
        public string Name;
        public ColumnKind Kind;
        public byte Precision = 38, Scale;   // Decimal only
    }

    /// <summary>One statement's outcome: a rowset (Columns not null) and/or a row count.</summary>
    public sealed class StatementResult
    {
        public List<ResultColumn> Columns;     // null: no rowset
        public List<object[]> Rows = new List<object[]>();   // values: null, string, int, long, decimal, double, DateTime, bool
        public long? RowCount;                 // rows selected or affected; null when not counted (DECLARE, SET, IF...)
    }

    /// <summary>An error as SQL Server raises it.</summary>
    public sealed class SqlServerError : System.Exception
    {
        public int Number;
        public byte Class = 16;
        public byte State = 1;
        public SqlServerError(int number, string message) : base(message) { Number = number; }
    }

    /// <summary>A typed parameter of sp_executesql (name with its '@').</summary>
    public sealed class SqlParam
    {
        public string Name;
        public object Value;   // null, string, int, long, decimal, double, DateTime, bool
    }

    /// <summary>What a batch produced: the results of the statements that ran, then the error that stopped it, if any.</summary>
    public sealed class BatchResult
    {
        public List<StatementResult> Results = new List<StatementResult>();
        public SqlServerError Error;
    }
}
