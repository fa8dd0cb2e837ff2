/*
 * Groups one catalog table's name, key column, description column and checkValidity flag in public
 * fields that the constructor sets and callers can still reassign.
 */
namespace MiteRia.DAL
{
    internal sealed class descripcionTablasCatSAT40
    {
        public string tableName;
        public string keyField;
        public string descriptionField;
        public bool checkValidity;

        public descripcionTablasCatSAT40(string tableName, string keyField, string descriptionField, bool checkValidity)
        {
            this.tableName = tableName;
            this.keyField = keyField;
            this.descriptionField = descriptionField;
            this.checkValidity = checkValidity;
        }
    }
}
