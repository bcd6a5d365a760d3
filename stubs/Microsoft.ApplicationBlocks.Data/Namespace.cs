// Stand-in for Microsoft.ApplicationBlocks.Data (the Data Access Application Block, not served by NuGet):
// the files only import its namespace and call nothing of it.
namespace Microsoft.ApplicationBlocks.Data { }
