/*
 * Holds the editable settings of a mandator as plain properties with no logic. They cover name,
 * description and host, education provider and company id, a certificate password with a temporary
 * file name, an optional logical deletion date, and optional Azure sync app, tenant and domain
 * values.
 */
using System;
using System.Runtime.InteropServices;

namespace Veldabex.BizObjects.Model.AdminTool
{
    /// <summary>a mandator as the admin tool edits it</summary>
    [ComVisible(true)]
    public class MandatorModel
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Host { get; set; }
        public string EducationProvider { get; set; }
        public string CompanyId { get; set; }
        public string CertificatePassword { get; set; }
        public string CertificateTempFileName { get; set; }
        public DateTime? LogicallyDeletionDate { get; set; }
        public Guid? AzureSyncAppId { get; set; }
        public Guid? AzureTenantId { get; set; }
        public string AzureDomain { get; set; }
    }
}
