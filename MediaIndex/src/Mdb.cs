/*
 * Database subclass bound to the media database file "media-2.db".
 */
namespace MediaIndex
{
    public class Mdb : Database
    {
        protected override string Path { get{ return "media-2.db"; }}
        public Mdb()
        {
        }

        public Mdb(bool open) : base(open)
        {
        }
    }
}
