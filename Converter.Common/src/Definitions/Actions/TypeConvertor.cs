/*
 * Maps a .NET type to the SMO SqlDataType of a SQL Server column. It first switches on the type's
 * TypeCode, then checks a few types by identity, and falls back to nvarchar(max) when nothing
 * matches.
 */
using System;
using Microsoft.SqlServer.Management.Smo;

namespace Converter.Common.Definitions.Actions
{
    /// <summary>
    /// Типы столбцов DataTable = типы данных MS SQL
    /// </summary>
    public static class TypeConvertor
    {
        /// <summary>
        /// Strings, chars and any type without its own SQL type become nvarchar(max).
        /// </summary>
        public static SqlDataType ToSqlDataType(Type type)
        {
            // Guid, byte[], TimeSpan and DateTimeOffset all have TypeCode.Object, so they fall
            // through to the checks below. A null type gives TypeCode.Empty and ends as
            // nvarchar(max).
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean:
                    return SqlDataType.Bit;
                case TypeCode.Byte:
                    return SqlDataType.TinyInt;
                // An unsigned type goes to the next wider signed SQL type so that every value
                // fits. SByte (-128..127) needs smallint because tinyint only covers 0..255.
                // UInt16 (up to 65535) needs int.
                case TypeCode.SByte:
                case TypeCode.Int16:
                    return SqlDataType.SmallInt;
                case TypeCode.UInt16:
                case TypeCode.Int32:
                    return SqlDataType.Int;
                case TypeCode.UInt32:
                case TypeCode.Int64:
                    return SqlDataType.BigInt;
                // UInt64 can reach 18446744073709551615, which is past bigint's maximum of 2^63-1,
                // so it is stored as decimal.
                case TypeCode.UInt64:
                case TypeCode.Decimal:
                    return SqlDataType.Decimal;
                case TypeCode.Single:
                    return SqlDataType.Real;
                case TypeCode.Double:
                    return SqlDataType.Float;
                case TypeCode.DateTime:
                    return SqlDataType.DateTime;
            }

            if (type == typeof(Guid))
                return SqlDataType.UniqueIdentifier;
            if (type == typeof(byte[]))
                return SqlDataType.VarBinaryMax;
            if (type == typeof(TimeSpan))
                return SqlDataType.Time;
            if (type == typeof(DateTimeOffset))
                return SqlDataType.DateTimeOffset;
            return SqlDataType.NVarCharMax;
        }
    }
}
