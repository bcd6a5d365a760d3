using FlexCel.Core;

namespace XlsRecords
{
    internal class PasswordHolder
	{
        private TProtection NextDataBlock = null;

        internal string password;
		internal EncryptionProvider passwordStore;
		internal int passwordLength;

		/// <summary>
		/// Without a protection object, the password is empty, Xls is null, RaisePassword does
		/// nothing and AssignedOnPassword is false.
		/// </summary>
		internal PasswordHolder(TProtection protection)
        {
            NextDataBlock = protection;
            if (NextDataBlock == null)
            {
                password = string.Empty;
            }
            else password = NextDataBlock.OpenPassword;
        }

		/// <summary>
		/// Returns the provider's header size, or 0 when no provider is set; the passwordLength
		/// field is not used here.
		/// </summary>
		internal int GetPasswordLength()
        {
            if (passwordStore == null) return 0;
            return passwordStore.GetHeaderSize();
        }

        public FlexCel.Core.ExcelFile Xls
        {
            get { return (NextDataBlock == null) ? null : NextDataBlock.Xls; }
        }

        /// <summary>
        /// Raises the OnPassword event.
        /// </summary>
        /// <param name="e">An OnPasswordEventArgs that contains the event data.</param>
        public void RaisePassword(OnPasswordEventArgs e)
        {
            if (NextDataBlock == null) return;
            NextDataBlock.OnPassword(e);
        }

        /// <summary>
        /// Returns true if a OnPassword event method was assigned for this object.
        /// </summary>
		/// <returns>True if a OnPassword events was assigned for this object, false otherwise.</returns>
        public bool AssignedOnPassword()
        {
            if (NextDataBlock == null) return false;
            return NextDataBlock.AssignedOnPassword();
        }
	}
}
