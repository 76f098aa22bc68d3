/*
 * Wraps an IDataReader with typed column getters by index or by column name, and disposes the
 * reader when it is disposed itself. Callers loop on Read and take each column from the current
 * row.
 */
using System;
using System.Data;

namespace MediaIndex
{
    public class DbTable : IDisposable
    {
        protected IDataReader reader;

        public DbTable(IDataReader dr)
        {
            reader = dr;
        }

        public string GetStr(int i)
        {
            return (string)(reader[i]);
        }


        public int GetInt(int i)
        {
            // The reader returns integer columns boxed as long. The value is therefore unboxed to
            // long first and then narrowed, because unboxing a boxed long straight to int throws
            // InvalidCastException.
            return (int)(long)(reader[i]);
        }

        public long GetLong(int i)
        {
            return (long)(reader[i]);
        }


        public string GetStr(string name)
        {
            return (string)(reader[name]);
        }

        public int GetInt(string name)
        {
            return (int)(long)(reader[name]);
        }

        public long GetLong(string name)
        {
            return (long)(reader[name]);
        }

        public bool Read()
        {
            return reader.Read();
        }

        public void Dispose()
        {
            reader.Dispose();
        }

        public bool IsNull(string name)
        {
            // IsDBNull takes only an ordinal, so the name is resolved to its column index first.
            return reader.IsDBNull(reader.GetOrdinal(name));
        }

        public bool IsNull(int i)
        {
            return reader.IsDBNull(i);
        }

        public int FieldCount
        {
            get{
                return reader.FieldCount;
            }
        }

        internal void GetValues(object[] values)
        {
            reader.GetValues(values);
        }
    }
}
