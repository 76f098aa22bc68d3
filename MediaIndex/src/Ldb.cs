/*
 * Database bound to log.db in the user folder, with its schema taken from schema/log.db.sql.
 */
namespace MediaIndex
{
    public class Ldb : Database
    {
        protected override string Path { get{ return "log.db"; }}
        public Ldb()
        {
        }

        public Ldb(bool open) : base(open)
        {
        }
    }
}
