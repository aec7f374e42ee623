/*
 * Provides DataTable helpers: one drops rows whose value in a named column repeats a value from an
 * earlier row, and the others test a column's DataType against fixed lists of numeric or integral
 * CLR types.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Collections;
using System.Linq;

namespace Gartetix.GartetixX.Tools
{
    public static class DataTools 
    {
        /// <summary>
        /// Removes Duplicate rows from inbound DataTable per column match
        /// </summary>
        public static DataTable RemoveDuplicateRowsFromDataTable(DataTable dTable, string colName)
        {
            // The keys are the column values already seen, and the stored value is unused. The
            // first row with a value is kept and later ones are marked. For example, values A, B,
            // A, C, B mark the third and fifth rows.
            var l_Hashtable = new Hashtable();
            // Marked rows are removed in a second pass, because removing from Rows while the
            // foreach enumerates it throws.
            var l_Rows = new ArrayList();

            // check duplicates
            foreach (DataRow l_Row in dTable.Rows)
            {
                if (l_Hashtable.Contains(l_Row[colName]))
                {
                    l_Rows.Add(l_Row);
                }
                else
                {
                    l_Hashtable.Add(l_Row[colName], string.Empty);
                }
            }
            // remove marked rows
            foreach (DataRow l_Row in l_Rows)
            {
                dTable.Rows.Remove(l_Row);
            }
            // The table is changed in place, and the same instance is returned.
            return dTable;
        }

        /// <summary>
        /// Holds decimal and the floating-point types besides the integral ones. The match is on
        /// exact Type equality.
        /// </summary>
        static readonly Type[] _numericTypes = { typeof(byte), typeof(decimal), typeof(double), typeof(short), typeof(int), typeof(long), typeof(sbyte), typeof(float), typeof(ushort), typeof(uint), typeof(ulong) };
        /// <summary>
        /// Detect e.g. integer numbers
        /// </summary>
        /// <example> column.IsNumeric() </example>
        public static bool IsNumeric(this DataColumn aColumn)
        {
            if (aColumn == null)
                return false;
            return _numericTypes.Contains(aColumn.DataType);
        }

        static readonly Type[] _integerTypes = { typeof(byte), typeof(short), typeof(int), typeof(long), typeof(sbyte), typeof(ushort), typeof(uint), typeof(ulong) };
        /// <summary>
        /// Detect e.g. integer numbers
        /// </summary>
        /// <example> column.IsInteger() </example>
        public static bool IsInteger(this DataColumn aColumn)
        {
            if (aColumn == null)
                return false;
            return _integerTypes.Contains(aColumn.DataType);
        }
    }
}
