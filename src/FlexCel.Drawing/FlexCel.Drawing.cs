// The namespace the BIFF8 record reader imports for the drawing types. They all are in XlsRecords now, so it
// holds no types of its own.
namespace FlexCel.Drawing
{
}
