/*
 * Runs SQL queries against a SQLite file and converts property-list objects into JSON tokens.
 * ExecuteSQLQuery opens a new connection for each call and loads the whole result into a
 * DataTable. ExecuteSQLQueryChunked pages through a larger result by calling it again and again
 * with LIMIT and OFFSET appended. FormatNSObjectForOutput walks a property-list tree recursively.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data;
using System.Data.SQLite;
using Claunia.PropertyList;

namespace LibMobileDeviceInterop
{
    public class Utilities
    {
        /// <summary>
        /// Any exception is swallowed and reported only as false. The returned rows belong to a
        /// DataTable created for this call.
        /// </summary>
        public static bool ExecuteSQLQuery(string query, string filePath, out List<DataRow> rows)
        {
            var ds = new DataSet();
            ds.Tables.Add(new DataTable());
            ds.EnforceConstraints = false;
            DataTable dt = ds.Tables[0];
            rows = new List<DataRow>();
            try
            {
                string connection = new SQLiteConnectionStringBuilder
                {
                    DataSource = filePath,
                    Version = 3,
                    DateTimeFormat = SQLiteDateFormats.Ticks
                }.ToString();
                using (var sqlCon = new SQLiteConnection(connection, true))
                {
                    sqlCon.Open();
                    using (var sqlCmd = new SQLiteCommand(query, sqlCon))
                    {
                        using (var sqlReader = sqlCmd.ExecuteReader())
                        {
                            dt.Load(sqlReader);
                            foreach(DataRow row in dt.Rows)
                            {
                                rows.Add(row);
                            }
                        }
                    }
                }
                return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Runs lazily: no query runs until the caller enumerates, and each page reopens the
        /// database.
        /// </summary>
        public static IEnumerable<IEnumerable<DataRow>> ExecuteSQLQueryChunked(string query, string filePath, int chunkSize = 10000, bool useTicks = false)
        {
            int offset = 0;
            // The clause is appended after a space, so the query must not end with a semicolon.
            // With chunkSize 10000 the pages are read at offsets 0, 10000, 20000 and so on until
            // one comes back empty.
            string suffix = $"limit {chunkSize} offset {offset}";
            string chunkedQuery = query + " " + suffix;
            // Stops on the first empty page; a failed query throws rather than looking like the end
            // of the data.
            while (ExecuteSQLQuery(chunkedQuery, filePath, out var rows) ? rows.Count > 0 : throw new DataException($"Failed to query '{filePath}' at offset {offset}"))
            {
                // The next query is built before yielding, but the caller still receives the rows
                // just fetched.
                offset += chunkSize;
                suffix = $"limit {chunkSize} offset {offset}";
                chunkedQuery = query + " " + suffix;
                yield return rows;
            }
            // An empty page is always yielded last, even after the loop ends normally.
            yield return new List<DataRow>();
        }


        public static JToken FormatNSObjectForOutput(NSObject input)
        {
            if(input is null) { return null; }
            switch (input)
            {
                case NSString nSString:
                    return nSString.Content;
                case NSData nSData:
                    // Bytes become uppercase hex with no separators, e.g. 0x0A 0xFF gives "0AFF".
                    return BitConverter.ToString(nSData.Bytes).Replace("-", "");
                case NSArray nSArray:
                    JArray jsonArray = new JArray();
                    foreach (NSObject nSObject in nSArray)
                    {
                         jsonArray.Add(Utilities.FormatNSObjectForOutput(nSObject));
                    }
                    return jsonArray;
                case NSDictionary nSDictionary:
                    JObject jsonObject = new JObject();
                    foreach (KeyValuePair<string, NSObject> pair in nSDictionary)
                    {
                        jsonObject.Add(new JProperty(pair.Key, Utilities.FormatNSObjectForOutput(pair.Value)));
                    }
                    return jsonObject;
                default:
                    // Any other property-list type falls back to its ToString text, so it appears
                    // as a JSON string.
                    return input.ToString();
            }
        }
    }
}
