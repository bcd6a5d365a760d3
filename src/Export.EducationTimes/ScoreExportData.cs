/*
 * Serializable container that carries an exports table and an acknowledge table together.
 */
using System;
using System.Data;


namespace Export.EducationTimes
{
    [Serializable()]
    public class ScoreExportData
    {
        public DataTable Exports { get; set; }
        public DataTable Acknowledge { get; set; }
    }
}
