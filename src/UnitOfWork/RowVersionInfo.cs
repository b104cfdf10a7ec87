/*
 * Holds a primary key with its row version as bytes and as long.
 */
namespace Rendazo.MeinGeld.DatabaseAccess.UnitOfWork
{
    internal class RowVersionInfo
    {
        public int PKey { get; set; }

        public long RowVersionLong { get; set; }
        public byte[] RowVersion { get; set; }
    }
}
