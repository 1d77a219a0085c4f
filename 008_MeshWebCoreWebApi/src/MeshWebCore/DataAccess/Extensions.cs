using System;
using System.Data;
using System.Linq;

namespace MeshWebCore.DataAccess
{
   public static class Extensions
    {

        // Extension method.  
        // This extension method is for the DataRow class.  
        /// <summary>  
        /// This is a custom extension method to access values from a datarow  
        /// This will help us to avoid error while casting   
        /// </summary>  
        /// <typeparam name="T">T : Type enum</typeparam>  
        /// <param name="row">This is the object on which the extension method works. It represents the row to look into </param>  
        /// <param name="columnName">Name of the column in the datrabase</param>  
        /// <returns>Value of type T or Default value as set in the database</returns>  
        public static T GetFieldValue<T>(this DataRow row, string columnName)
        {
            if (row == null)
            {
                throw new ArgumentNullException("row", "Row is null");
            }

            // An empty column name, a missing column or DBNull all return default(T), which looks
            // the same as a stored 0 or null.
            if (!string.IsNullOrEmpty(columnName) &&
                row.Table.Columns.Contains(columnName) &&
                row[columnName] != DBNull.Value)
            {
                // This throws for a Nullable<T> target or an unconvertible value; numbers are
                // rounded, so a decimal 3.7 read as int gives 4.
                return (T)Convert.ChangeType(row[columnName], typeof(T));
            }

            return default(T);
        }

    }
}
