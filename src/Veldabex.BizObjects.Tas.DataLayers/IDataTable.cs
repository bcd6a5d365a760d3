using System.Data;

namespace Veldabex.BizObjects.Tas.DataLayers
{
    /// <summary>
    /// a table of the data layer held in a DataTable
    /// </summary>
    public interface IDataTable
    {
        DataTable Table { get; }

        bool HasRows { get; }
    }
}
