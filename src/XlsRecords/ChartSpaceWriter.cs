/*
 * Serializes a DrawingObject as a DrawingML chartSpace XML part through a ZipPackageWriter.
 * WriteChartSpace opens the root element, declares the extra namespaces and switches the writer's
 * default prefix to "c" while WriteChildren runs. WriteChildren then emits child elements in a
 * fixed order, one helper per element, each taking a single property of the object. Most optional
 * elements are skipped when their source value is null. The chart tree and the print settings
 * contents are written by ChartFormulaTree.Write and the PrintSettingsWriter given to the
 * constructor, which share this writer.
 */
using System;
using FlexCel.Core; using System.Collections; using System.Runtime.CompilerServices;namespace XlsRecords{        internal class ChartSpaceWriter      {            private ZipPackageWriter writer;            private PrintSettingsWriter printSettingsWriter;            private ChartFormatting formatting;            internal ChartSpaceWriter (ZipPackageWriter aWriter,FlexCel.Core.ExcelFile aExcelFile,PrintSettingsWriter aPrintSettingsWriter,ChartFormatting aFormatting)            {                writer  =  aWriter;                 printSettingsWriter  =  aPrintSettingsWriter;                 formatting  =  aFormatting;            }
            #region SaveCS
            /// <summary>
            /// The root takes the "c" prefix bound to the chart namespace, so every child written
            /// under the "c" default prefix belongs to that namespace.
            /// </summary>
            internal void WriteChartSpace(DrawingObject chartObject)            {                writer.WriteStartRoot("chartSpace","c","http://schemas.openxmlformats.org/drawingml/2006/chart");                 
                // Declaring the r and a prefixes on the root puts them in scope for every
                // descendant, including object lists and raw XML written later.
                writer.WriteAttribute("xmlns","r", null, @"http://schemas.openxmlformats.org/officeDocument/2006/relationships");                 
                // The prefix is restored in a finally block, so that if a child writer throws,
                // anything written later through the shared writer does not keep the "c" prefix.
                writer.WriteAttribute("xmlns","a", null, @"http://schemas.openxmlformats.org/drawingml/2006/main");                 string oldPrefix = writer.DefaultPrefix;                 writer.DefaultPrefix  =  @"c"; try{
                 WriteChildren(chartObject); 
                 }finally{ writer.DefaultPrefix  =  oldPrefix;}                 writer.WriteEndRoot();            }             
            /// <summary>
            /// Call order here is output order; the chartSpace schema defines its children as an
            /// ordered sequence, so moving a call changes where the element lands and can make the
            /// part invalid.
            /// </summary>
            private void WriteChildren(DrawingObject chartObject)            {                 WriteDate1904(chartObject.IsVisible); 
                 // A null value leaves out the lang element entirely.
                 WriteLang(chartObject.Description);
                 WriteRoundedCorners(chartObject.IsPrinted);
                 // style is always emitted, with the integer written as its val attribute.
                 WriteStyle(chartObject.ObjectId);
                 WriteColorMapOverride(chartObject.ThemeColors);
                 WritePivotSource(chartObject.Fill);
                 WriteProtection(chartObject.Flags);
                 WriteChart(chartObject.ChartTree);
                 WriteProperties(chartObject.Properties);
                 WriteTextProperties(chartObject.Text);
                 // printSettings is always written with isChart set to true, even when Style is
                 // null; that value is simply passed through.
                 WritePrintSettings(true,chartObject.Style);
                 WriteExtraProperties(chartObject.ExtraProperties);
                 WriteExtensionList(chartObject.Effects); 
            }            
            private void WriteDate1904(bool value)            {                 writer.WriteBoolElement("date1904",value,false); 
             }            private void WriteLang(string value)            {                 if (value == null)return; writer.WriteStartElement("lang");  writer.WriteAttribute("val",value);  writer.WriteEndElement(); 
             }            private void WriteRoundedCorners(bool value)            {                 writer.WriteBoolElement("roundedCorners",value,true); 
             }            private void WriteStyle(int value)            {                 writer.WriteStartElement("style");  writer.WriteAttribute("val",value);  writer.WriteEndElement(); 
             }            private void WriteColorMapOverride(ThemeColorSet colors)            {                if (colors == null)return;                 writer.WriteStartElement("clrMapOvr"); 
                 // Each color-map slot becomes one attribute whose value GetSchemeName derives
                 // from a single member of the set. The Gradient list is written inside the
                 // element after all twelve attributes.
                 writer.WriteAttribute("bg1",ThemeWriter.GetSchemeName(colors.Dark1)); 
                 writer.WriteAttribute("tx1",ThemeWriter.GetSchemeName(colors.Light1)); 
                 writer.WriteAttribute("bg2",ThemeWriter.GetSchemeName(colors.Dark2)); 
                 writer.WriteAttribute("tx2",ThemeWriter.GetSchemeName(colors.Light2)); 
                 writer.WriteAttribute("accent1",ThemeWriter.GetSchemeName(colors.Accent1)); 
                 writer.WriteAttribute("accent2",ThemeWriter.GetSchemeName(colors.Accent2)); 
                 writer.WriteAttribute("accent3",ThemeWriter.GetSchemeName(colors.Accent3)); 
                 writer.WriteAttribute("accent4",ThemeWriter.GetSchemeName(colors.Accent4)); 
                 writer.WriteAttribute("accent5",ThemeWriter.GetSchemeName(colors.Accent5)); 
                 writer.WriteAttribute("accent6",ThemeWriter.GetSchemeName(colors.Accent6)); 
                 writer.WriteAttribute("hlink",ThemeWriter.GetSchemeName(colors.Hyperlink)); 
                 writer.WriteAttribute("folHlink",ThemeWriter.GetSchemeName(colors.FollowedHyperlink));
                 writer.WriteObjectList(colors.Gradient);                 writer.WriteEndElement();             }             
            /// <summary>
            /// pivotSource holds a name text element, then fmtId with FormatId as its val, then the
            /// Color list, in that order.
            /// </summary>
            private void WritePivotSource(ShapeFill fill)            {                if (fill == null)return;                 writer.WriteStartElement("pivotSource"); 
                 writer.WriteTextElement("name",fill.Kind,false);
                 writer.WriteStartElement("fmtId");  writer.WriteAttribute("val",fill.FormatId,0);  writer.WriteEndElement();
                 writer.WriteObjectList(fill.Color);                 writer.WriteEndElement();             }             
            /// <summary>
            /// The four protection flags are written as child elements in a fixed order inside
            /// protection. The whole block is left out when flags is null.
            /// </summary>
            private void WriteProtection(ShapeFlags flags)            {                if (flags == null)return;                 writer.WriteStartElement("protection"); 
                 writer.WriteBoolElement("chartObject",flags.IsLocked,false); 
                 writer.WriteBoolElement("data",flags.IsSelectable,false); 
                 writer.WriteBoolElement("formatting",flags.IsPrintable,false); 
                 writer.WriteBoolElement("selection",flags.IsAutoSized,false);
                 // The chart is skipped when either the tree or its Root is null. Otherwise the
                 // tree writes itself, using the formatting object shared by this writer.
                 writer.WriteEndElement();            }            private void WriteChart(ChartFormulaTree chart)            {                if (chart == null)return; if (chart.Root == null)return;                 chart.Write(writer,formatting); 
             }            private void WriteProperties(FlexCel.Core.TObjectProperties properties)            {            }             
            /// <summary>
            /// The string goes to WriteRawXml unchanged. A null value leaves it out.
            /// </summary>
            private void WriteTextProperties(string text)            {                if (text == null)return;                 writer.WriteRawXml(text);                 
             }            private void WritePrintSettings(bool isChart,HeaderFooterBlock settings)            {                 writer.WriteStartElement("printSettings"); 
                // This method owns only the printSettings wrapper element; PrintSettingsWriter
                // supplies everything inside it.
                printSettingsWriter.WritePrintSettings(isChart,settings);                 writer.WriteEndElement();            }             
            private void WriteExtraProperties(FlexCel.Core.TObjectProperties properties)            {            }             
            /// <summary>
            /// The extension list goes straight to WriteObjectList, with no null check at this
            /// level.
            /// </summary>
            private void WriteExtensionList(ObjectList extensions)            {                 writer.WriteObjectList(extensions); 
             }            
            #endregion
            
        }    }
