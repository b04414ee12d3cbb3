/*
 * A model row that stores a database version number and when that upgrade took place.
 */
using System;

namespace PowerShellUniversal
{
    public class DbVersion : IModel
    {
        public long Id { get; set; }
        public int DatabaseVersion { get; set; }
        public DateTime UpgradeDate { get; set; }
    }
}
