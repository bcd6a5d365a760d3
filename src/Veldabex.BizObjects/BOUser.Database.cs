/*
 * Stores and reads password reset link ids for users, and loads and saves a user's address and
 * contact record. The four static methods form the reset link lifecycle: create an id for a user,
 * read it back, resolve a user from an id, and clear it. Each opens its own connection through
 * Dapper, logs any exception and turns it into a failure value rather than throwing. The nested
 * ContactData holds one contact record per user and ContactType, tracks edits through HasChanged,
 * and reads and writes through DbAccess, either on a new connection or on a connection and
 * transaction supplied by the caller.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web.UI.WebControls;
using Veldabex.BizObjects.Import;
using Veldabex.Core;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Business objects for user and related functions.
    /// </summary>
    public partial class BOUser : Veldabex.BizObjects.DataAccess.IApiUserData
    {
        public static Result<Guid?> ApplyUserPasswordResetLinkId(int user_id)
        {
            try
            {
                using (var connection = Veldabex.DataAccess.Database.CreateConnection())
                {
                    connection.Open();
                    // The anonymous object becomes the @user_id input parameter; the output
                    // parameter is added to the same DynamicParameters so both travel in one call.
                    var queryParameters = new { user_id };
                    var p = new DynamicParameters(queryParameters);
                    // The output parameter is declared without a value; Dapper fills it after
                    // Execute returns, so it can only be read after the call below.
                    p.Add("@password_id", dbType: DbType.Guid, direction: ParameterDirection.Output);
                    connection.Execute("sp_ApplyPasswordResetLinkId", p, commandType: CommandType.StoredProcedure, commandTimeout: Veldabex.DataAccess.Database.CommandTimeout);
                    // Get<Guid?> reads the output after execution, so a database NULL comes back
                    // as null rather than throwing.
                    return Result.Ok(p.Get<Guid?>("@password_id"));
                }
            }
            catch (Exception ex)
            {
                // The full exception, stack trace included, goes to the log together with the user
                // id.
                log.Error($"Error applying password reset for user ID {user_id}. " + ex?.ToString());
                // The caller gets the whole exception text as the failure message.
                return Result.Fail<Guid?>(ex.ToString());
            }
        }
        /// <summary>
        /// Reads the reset link id through the scalar function fn_GetPasswordResetLinkId. Returns
        /// null both when the function yields NULL and when the query fails, so callers cannot tell
        /// "no link" from an error without the log.
        /// </summary>
        public static Guid? GetUserPasswordResetLinkId(int user_id)
        {
            try
            {
                using (var connection = Veldabex.DataAccess.Database.CreateConnection())
                {
                    connection.Open();
                    // The user id is passed as a parameter, not spliced into the SQL; the
                    // interpolated string holds no placeholders.
                    return connection.ExecuteScalar<Guid?>($"SELECT dbo.fn_GetPasswordResetLinkId(@user_id)",
                                                              new { user_id = user_id },
                                                              commandType: CommandType.Text, commandTimeout: Veldabex.DataAccess.Database.CommandTimeout);
                }
            }
            catch (Exception ex)
            {
                log.Error($"Error getting user password reset ID for user ID {user_id}. " + ex?.ToString());
                // Errors are swallowed here after logging, unlike ApplyUserPasswordResetLinkId
                // which reports them through a Result.
                return null;
            }
        }

        /// <summary>
        /// The reverse of GetUserPasswordResetLinkId: resolves the user id linked to a reset Guid
        /// through fn_GetUserIdFromPasswordResetLinkId. Returns null when the function yields NULL
        /// or when the query fails.
        /// </summary>
        public static int? GetUserFromPasswordResetLinkId(Guid passwordResetId)
        {
            try
            {
                using (var connection = Veldabex.DataAccess.Database.CreateConnection())
                {
                    connection.Open();
                    // ExecuteScalar<int?> maps a database NULL to null, so an unknown Guid yields
                    // null rather than an exception.
                    return connection.ExecuteScalar<int?>($"SELECT dbo.fn_GetUserIdFromPasswordResetLinkId(@passwordResetId)",
                                                              new { passwordResetId = passwordResetId },
                                                              commandType: CommandType.Text, commandTimeout: Veldabex.DataAccess.Database.CommandTimeout);
                }
            }
            catch (Exception ex)
            {
                log.Error($"Error getting user from password reset ID {passwordResetId}. " + ex?.ToString());
                // Failures and "no such link" both end as null; only the log tells them apart.
                return null;
            }
        }

        /// <summary>
        /// Clears the given reset id from every tblUserExternalReferences row holding it, so later
        /// lookups of that Guid find no user. Nothing is returned and errors are only logged, so
        /// the caller cannot learn whether any row changed.
        /// </summary>
        public static void RemoveUserPasswordResetLinkId(Guid passwordResetId)
        {
            try
            {
                using (var connection = Veldabex.DataAccess.Database.CreateConnection())
                {
                    connection.Open();
                    // The UPDATE returns no result set, so the value ExecuteScalar yields is
                    // discarded; every matching row is set to NULL, not only the first.
                    connection.ExecuteScalar<int?>($"UPDATE dbo.tblUserExternalReferences SET passwordResetId = NULL WHERE passwordResetId = (@passwordResetId)",
                                                              new { passwordResetId = passwordResetId },
                                                              commandType: CommandType.Text, commandTimeout: Veldabex.DataAccess.Database.CommandTimeout);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown; the method returns normally either
                // way.
                log.Error($"Error removing user password reset ID {passwordResetId}. " + ex?.ToString());
            }
        }

        /// <summary>
        /// Matches a run of digits at the very end of a string, e.g. "user42" matches "42" and "4a"
        /// matches nothing. Compiled once per BOUser instance because it is an instance field.
        /// </summary>
        private System.Text.RegularExpressions.Regex _trailingNumber = new System.Text.RegularExpressions.Regex("\\d+$", System.Text.RegularExpressions.RegexOptions.Compiled);

        public BOUser()
        {
        }

        /// <summary>
        /// Contact data class.
        /// </summary>

        [Serializable]
        public partial class ContactData : ImportBaseClass
        {
            /// <summary>
            /// Set directly by the constructors, bypassing the UserId setter, so construction does
            /// not mark the record as changed.
            /// </summary>
            private int _userId;
            private ContactType _type;
            private Country? _countryValue;
            private string _zipCode;
            private string _town;
            private string _street;
            private string _number;
            private string _lockBox;
            private string _phone;
            private string _mobile;
            private string _email;
            /// <summary>
            /// Starts as Guid.Empty and is only replaced by the three- and five-argument
            /// constructors.
            /// </summary>
            private Guid _mandator_id = Guid.Empty;
            /// <summary>
            /// Filled by initCountryCodes, which only the three-argument constructor calls (the
            /// five-argument one chains to it); after the parameterless constructor the dictionary
            /// stays empty.
            /// </summary>
            private Dictionary<string, string> _countryCodes = new Dictionary<string, string>();

            /// <summary>
            /// Member names are the values that LoadDataFromDatabase parses from the country column
            /// and SaveDataToDatabase writes back with ToString, so renaming a member changes what
            /// is stored and read.
            /// </summary>
            public enum Country
            {
                ABW,
                AFG,
                AGO,
                AIA,
                ALA,
                ALB,
                AND,
                ARE,
                ARG,
                ARM,
                ASM,
                ATG,
                AUS,
                AUT,
                AZE,
                BDI,
                BEL,
                BEN,
                BES,
                Sint,
                BFA,
                BGD,
                BGR,
                BHR,
                BHS,
                BIH,
                BLM,
                BLR,
                BLZ,
                BMU,
                BOL,
                BRA,
                BRB,
                BRN,
                BTN,
                BWA,
                CAF,
                CAN,
                CHE,
                CHL,
                CHN,
                CIV,
                CMR,
                COD,
                COG,
                COK,
                COL,
                COM,
                CPV,
                CRI,
                CUB,
                CUW,
                CYM,
                CYP,
                CZE,
                D,
                DJI,
                DMA,
                DNK,
                DOM,
                DZA,
                ECU,
                EGY,
                ERI,
                ESH,
                ESP,
                EST,
                ETH,
                FIN,
                FJI,
                FLK,
                FRA,
                FRO,
                FSM,
                GAB,
                GBR,
                GEO,
                GGY,
                GHA,
                GIB,
                GIN,
                GLP,
                GMB,
                GNB,
                GNQ,
                GRC,
                GRD,
                GRL,
                GTM,
                GUF,
                GUM,
                GUY,
                HKG,
                HND,
                HRV,
                HTI,
                HUN,
                IDN,
                IMN,
                IND,
                IRL,
                IRN,
                IRQ,
                ISL,
                ISR,
                ITA,
                JAM,
                JEY,
                JOR,
                JPN,
                KAZ,
                KEN,
                KGZ,
                KHM,
                KIR,
                KNA,
                KOR,
                KWT,
                CSV,
                GDV,
                LAO,
                LBN,
                LBR,
                LBY,
                LCA,
                LIE,
                LKA,
                LSO,
                LTU,
                LUX,
                LVA,
                MAC,
                MAF,
                MAR,
                MCO,
                MDA,
                MDG,
                MDV,
                MEX,
                MHL,
                MKD,
                MLI,
                MLT,
                MMR,
                MNE,
                MNG,
                MNP,
                MOZ,
                MRT,
                MSR,
                MTQ,
                MUS,
                MWI,
                MYS,
                MYT,
                NAM,
                NCL,
                NER,
                NFK,
                NGA,
                NIC,
                NIU,
                NLD,
                NOR,
                NPL,
                NRU,
                NZL,
                OMN,
                PAK,
                PAN,
                PCN,
                PER,
                PHL,
                PLW,
                PNG,
                POL,
                PRI,
                PRK,
                PRT,
                PRY,
                PSE,
                PYF,
                QAT,
                REU,
                ROU,
                RUS,
                RWA,
                SAU,
                SDN,
                SEN,
                SGP,
                SHN,
                SJM,
                SLB,
                SLE,
                SLV,
                SMR,
                SOM,
                SPM,
                SRB,
                SSD,
                STP,
                SUR,
                SVK,
                SVN,
                SWE,
                SWZ,
                SXM,
                SYC,
                SYR,
                TCA,
                TCD,
                TGO,
                THA,
                TJK,
                TKL,
                TKM,
                TLS,
                TON,
                TTO,
                TUN,
                TUR,
                TUV,
                TZA,
                UGA,
                UKR,
                URY,
                USA,
                UZB,
                VAT,
                VCT,
                VEN,
                VGB,
                VIR,
                VNM,
                VUT,
                WLF,
                WSM,
                YEM,
                ZAF,
                ZMB,
                ZWE
            }

            /// <summary>
            /// Leaves every field at its default: no country, empty CountryCodes, UserId 0 and
            /// HasChanged false.
            /// </summary>
            public ContactData()
            {
            }

            /// <summary>
            /// User Id
            /// </summary>
            public int UserId
            {
                get
                {
                    return _userId;
                }

                // Like every setter here, it only flags HasChanged when the value really differs,
                // so assigning the same value again leaves the record clean.
                set
                {
                    if (_userId != value)
                    {
                        _userId = value;
                        HasChanged = true;
                    }
                }
            }

            /// <summary>
            /// Read-only reference to the internal dictionary; callers can still add or remove
            /// entries through it.
            /// </summary>
            public Dictionary<string, string> CountryCodes
            {
                get
                {
                    return _countryCodes;
                }
            }

            public ContactType Type
            {
                get
                {
                    return _type;
                }
                set
                {
                    if (_type != value)
                    {
                        HasChanged = true;
                        _type = value;
                    }
                }
            }

            public Country? CountryValue
            {
                get
                {
                    return _countryValue;
                }
                set
                {
                    if (_countryValue != value)
                    {
                        _countryValue = value;
                        HasChanged = true;
                    }
                }
            }

            public string ZipCode
            {
                get
                {
                    return _zipCode;
                }
                set
                {
                    // String comparison is by value, so "" and null count as different and
                    // switching between them marks the record changed.
                    if (_zipCode != value)
                    {
                        _zipCode = value;
                        HasChanged = true;
                    }
                }
            }

            public string Town
            {
                get
                {
                    return _town;
                }
                set
                {
                    if (_town != value)
                    {
                        _town = value;
                        HasChanged = true;
                    }
                }
            }

            public string Street
            {
                get
                {
                    return _street;
                }
                set
                {
                    if (_street != value)
                    {
                        _street = value;
                        HasChanged = true;
                    }
                }
            }

            public string Number
            {
                get
                {
                    return _number;
                }
                set
                {
                    if (_number != value)
                    {
                        _number = value;
                        HasChanged = true;
                    }
                }
            }

            public string LockBox
            {
                get
                {
                    return _lockBox;
                }
                set
                {
                    if (_lockBox != value)
                    {
                        _lockBox = value;
                        HasChanged = true;
                    }
                }
            }

            public string Phone
            {
                get
                {
                    return _phone;
                }
                set
                {
                    if (_phone != value)
                    {
                        _phone = value;
                        HasChanged = true;
                    }
                }
            }

            public string Mobile
            {
                get
                {
                    return _mobile;
                }
                set
                {
                    if (_mobile != value)
                    {
                        _mobile = value;
                        HasChanged = true;
                    }
                }
            }

            public string EMail
            {
                get
                {
                    return _email;
                }

                set
                {
                    // The comparison is written the other way round from the other setters but
                    // behaves the same.
                    if (value != _email)
                    {
                        HasChanged = true;
                        _email = value;
                    }
                }
            }

            /// <summary>
            /// Set by every changing setter and cleared by the constructor, a successful row load
            /// and any save attempt; callers can use it to skip saves of untouched records.
            /// </summary>
            public bool HasChanged { get; set; }


            /// <summary>
            /// Builds a record for one user and contact type with the country preset to Country.D
            /// and the code table filled.
            /// </summary>
            public ContactData(Guid mandator_id, int userId, ContactType type)
            {
                _mandator_id = mandator_id;
                _userId = userId;
                // Goes through the setter, which flags HasChanged when type differs from the
                // default; the reset at the end of the constructor undoes that.
                Type = type;
                // Country.D is also the fallback LoadDataFromDatabase uses when the stored country
                // cannot be parsed.
                CountryValue = new Country?(Country.D);
                initCountryCodes();
                // Must stay last: the setters above may have set HasChanged, and a new record
                // should start unchanged.
                HasChanged = false;
            }

            /// <summary>
            /// Same as the three-argument constructor, but keeps the caller's connection and
            /// transaction so loads and saves run inside that transaction instead of opening a
            /// connection of their own.
            /// </summary>
            public ContactData(Guid mandator_id, int userId, ContactType type, SqlConnection connection, SqlTransaction transaction) : this(mandator_id, userId, type)
            {
                // Both values must be non-null for GetContactData and SaveDataToDatabase to use
                // them; with only one set, those methods fall back to a new connection.
                Connection = connection;
                Transaction = transaction;
            }

            /// <summary>
            /// Mapping of country codes to the country codes used in the database
            /// </summary>
            private void initCountryCodes()
            {
                // Dictionary.Add throws on a repeated key, so each key may appear only once or the
                // constructor fails; values may repeat.
                _countryCodes.Add("CSV", "CSV");
                _countryCodes.Add("Die", "Die");
                _countryCodes.Add("GDV", "GDV");

                // The remaining entries pair three-letter ISO 3166 codes with their two-letter
                // forms, e.g. "AUT" gives "AT". Some keys, such as "ATA", have no Country member,
                // so the table is larger than the enum.
                _countryCodes.Add("AFG", "AF");
                _countryCodes.Add("ALB", "AL");
                _countryCodes.Add("DZA", "DZ");
                _countryCodes.Add("ASM", "AS");
                _countryCodes.Add("AND", "AD");
                _countryCodes.Add("AGO", "AO");
                _countryCodes.Add("AIA", "AI");
                _countryCodes.Add("ATA", "AQ");
                _countryCodes.Add("ATG", "AG");
                _countryCodes.Add("ARG", "AR");
                _countryCodes.Add("ARM", "AM");
                _countryCodes.Add("ABW", "AW");
                _countryCodes.Add("AUS", "AU");
                _countryCodes.Add("AUT", "AT");
                _countryCodes.Add("AZE", "AZ");
                _countryCodes.Add("ALA", "AX");
                _countryCodes.Add("ARE", "AE");
                _countryCodes.Add("ATF", "TF");
                _countryCodes.Add("BDI", "BI");
                _countryCodes.Add("BEL", "BE");
                _countryCodes.Add("BEN", "BJ");
                _countryCodes.Add("BES", "BQ");
                _countryCodes.Add("BFA", "BF");
                _countryCodes.Add("BGD", "BD");
                _countryCodes.Add("BGR", "BG");
                _countryCodes.Add("BHR", "BH");
                _countryCodes.Add("BHS", "BS");
                _countryCodes.Add("BIH", "BA");
                _countryCodes.Add("BLM", "BL");
                _countryCodes.Add("BLR", "BY");
                _countryCodes.Add("BLZ", "BZ");
                _countryCodes.Add("BMU", "BM");
                _countryCodes.Add("BOL", "BO");
                _countryCodes.Add("BRA", "BR");
                _countryCodes.Add("BRB", "BB");
                _countryCodes.Add("BRN", "BN");
                _countryCodes.Add("BTN", "BT");
                _countryCodes.Add("BVT", "BV");
                _countryCodes.Add("BWA", "BW");
                _countryCodes.Add("CAF", "CF");
                _countryCodes.Add("CAN", "CA");
                _countryCodes.Add("CCK", "CC");
                _countryCodes.Add("CHE", "CH");
                _countryCodes.Add("CHL", "CL");
                _countryCodes.Add("CHN", "CN");
                _countryCodes.Add("CIV", "CI");
                _countryCodes.Add("CMR", "CM");
                _countryCodes.Add("COD", "CD");
                _countryCodes.Add("COG", "CG");
                _countryCodes.Add("COK", "CK");
                _countryCodes.Add("COL", "CO");
                _countryCodes.Add("COM", "KM");
                _countryCodes.Add("CPV", "CV");
                _countryCodes.Add("CRI", "CR");
                _countryCodes.Add("CUB", "CU");
                _countryCodes.Add("CUW", "CW");
                _countryCodes.Add("CXR", "CX");
                _countryCodes.Add("CYM", "KY");
                _countryCodes.Add("CYP", "CY");
                _countryCodes.Add("CZE", "CZ");
                // Key "D" matches the enum member Country.D used as the default country.
                _countryCodes.Add("D", "DE");
                _countryCodes.Add("DJI", "DJ");
                _countryCodes.Add("DMA", "DM");
                _countryCodes.Add("DNK", "DK");
                _countryCodes.Add("DOM", "DO");
                _countryCodes.Add("ECU", "EC");
                _countryCodes.Add("EGY", "EG");
                _countryCodes.Add("ERI", "ER");
                _countryCodes.Add("ESH", "EH");
                _countryCodes.Add("ESP", "ES");
                _countryCodes.Add("EST", "EE");
                _countryCodes.Add("ETH", "ET");
                _countryCodes.Add("FIN", "FI");
                _countryCodes.Add("FJI", "FJ");
                _countryCodes.Add("FLK", "FK");
                _countryCodes.Add("FRA", "FR");
                _countryCodes.Add("FRO", "FO");
                _countryCodes.Add("FSM", "FM");
                _countryCodes.Add("GAB", "GA");
                _countryCodes.Add("GBR", "GB");
                _countryCodes.Add("GEO", "GE");
                _countryCodes.Add("GGY", "GG");
                _countryCodes.Add("GHA", "GH");
                _countryCodes.Add("GIB", "GI");
                _countryCodes.Add("GIN", "GN");
                _countryCodes.Add("GLP", "GP");
                _countryCodes.Add("GMB", "GM");
                _countryCodes.Add("GNB", "GW");
                _countryCodes.Add("GNQ", "GQ");
                _countryCodes.Add("GRC", "GR");
                _countryCodes.Add("GRD", "GD");
                _countryCodes.Add("GRL", "GL");
                _countryCodes.Add("GTM", "GT");
                _countryCodes.Add("GUF", "GF");
                _countryCodes.Add("GUM", "GU");
                _countryCodes.Add("GUY", "GY");
                _countryCodes.Add("HKG", "HK");
                _countryCodes.Add("HMD", "HM");
                _countryCodes.Add("HND", "HN");
                _countryCodes.Add("HRV", "HR");
                _countryCodes.Add("HTI", "HT");
                _countryCodes.Add("HUN", "HU");
                _countryCodes.Add("IDN", "ID");
                _countryCodes.Add("IMN", "IM");
                _countryCodes.Add("IND", "IN");
                _countryCodes.Add("IOT", "IO");
                _countryCodes.Add("IRL", "IE");
                _countryCodes.Add("IRN", "IR");
                _countryCodes.Add("IRQ", "IQ");
                _countryCodes.Add("ISL", "IS");
                _countryCodes.Add("ISR", "IL");
                _countryCodes.Add("ITA", "IT");
                _countryCodes.Add("JAM", "JM");
                _countryCodes.Add("JEY", "JE");
                _countryCodes.Add("JOR", "JO");
                _countryCodes.Add("JPN", "JP");
                _countryCodes.Add("KAZ", "KZ");
                _countryCodes.Add("KEN", "KE");
                _countryCodes.Add("KGZ", "KG");
                _countryCodes.Add("KHM", "KH");
                _countryCodes.Add("KIR", "KI");
                _countryCodes.Add("KNA", "KN");
                _countryCodes.Add("KOR", "KR");
                _countryCodes.Add("KWT", "KW");
                _countryCodes.Add("LAO", "LA");
                _countryCodes.Add("LBN", "LB");
                _countryCodes.Add("LBR", "LR");
                _countryCodes.Add("LBY", "LY");
                _countryCodes.Add("LCA", "LC");
                _countryCodes.Add("LIE", "LI");
                _countryCodes.Add("LKA", "LK");
                _countryCodes.Add("LSO", "LS");
                _countryCodes.Add("LTU", "LT");
                _countryCodes.Add("LUX", "LU");
                _countryCodes.Add("LVA", "LV");
                _countryCodes.Add("MAC", "MO");
                _countryCodes.Add("MAF", "MF");
                _countryCodes.Add("MAR", "MA");
                _countryCodes.Add("MCO", "MC");
                _countryCodes.Add("MDA", "MD");
                _countryCodes.Add("MDG", "MG");
                _countryCodes.Add("MDV", "MV");
                _countryCodes.Add("MEX", "MX");
                _countryCodes.Add("MHL", "MH");
                _countryCodes.Add("MKD", "MK");
                _countryCodes.Add("MLI", "ML");
                _countryCodes.Add("MLT", "MT");
                _countryCodes.Add("MMR", "MM");
                _countryCodes.Add("MNE", "ME");
                _countryCodes.Add("MNG", "MN");
                _countryCodes.Add("MNP", "MP");
                _countryCodes.Add("MOZ", "MZ");
                _countryCodes.Add("MRT", "MR");
                _countryCodes.Add("MSR", "MS");
                _countryCodes.Add("MTQ", "MQ");
                _countryCodes.Add("MUS", "MU");
                _countryCodes.Add("MWI", "MW");
                _countryCodes.Add("MYS", "MY");
                _countryCodes.Add("MYT", "YT");
                _countryCodes.Add("NAM", "NA");
                _countryCodes.Add("NCL", "NC");
                _countryCodes.Add("NER", "NE");
                _countryCodes.Add("NFK", "NF");
                _countryCodes.Add("NGA", "NG");
                _countryCodes.Add("NIC", "NI");
                _countryCodes.Add("NIU", "NU");
                _countryCodes.Add("NLD", "NL");
                _countryCodes.Add("NOR", "NO");
                _countryCodes.Add("NPL", "NP");
                _countryCodes.Add("NRU", "NR");
                _countryCodes.Add("NZL", "NZ");
                _countryCodes.Add("OMN", "OM");
                _countryCodes.Add("PAK", "PK");
                _countryCodes.Add("PAN", "PA");
                _countryCodes.Add("PCN", "PN");
                _countryCodes.Add("PER", "PE");
                _countryCodes.Add("PHL", "PH");
                _countryCodes.Add("PLW", "PW");
                _countryCodes.Add("PNG", "PG");
                _countryCodes.Add("POL", "PL");
                _countryCodes.Add("PRI", "PR");
                _countryCodes.Add("PRK", "KP");
                _countryCodes.Add("PRT", "PT");
                _countryCodes.Add("PRY", "PY");
                _countryCodes.Add("PSE", "PS");
                _countryCodes.Add("PYF", "PF");
                _countryCodes.Add("QAT", "QA");
                _countryCodes.Add("REU", "RE");
                _countryCodes.Add("ROU", "RO");
                _countryCodes.Add("RUS", "RU");
                _countryCodes.Add("RWA", "RW");
                _countryCodes.Add("SAU", "SA");
                _countryCodes.Add("SDN", "SD");
                _countryCodes.Add("SEN", "SN");
                _countryCodes.Add("SGP", "SG");
                _countryCodes.Add("SGS", "GS");
                _countryCodes.Add("SHN", "SH");
                _countryCodes.Add("SJM", "SJ");
                _countryCodes.Add("SLB", "SB");
                _countryCodes.Add("SLE", "SL");
                _countryCodes.Add("SLV", "SV");
                _countryCodes.Add("SMR", "SM");
                _countryCodes.Add("SOM", "SO");
                _countryCodes.Add("SPM", "PM");
                _countryCodes.Add("SRB", "RS");
                _countryCodes.Add("SSD", "SS");
                _countryCodes.Add("STP", "ST");
                _countryCodes.Add("SUR", "SR");
                _countryCodes.Add("SVK", "SK");
                _countryCodes.Add("SVN", "SI");
                _countryCodes.Add("SWE", "SE");
                _countryCodes.Add("SWZ", "SZ");
                _countryCodes.Add("SXM", "SX");
                _countryCodes.Add("SYC", "SC");
                _countryCodes.Add("SYR", "SY");
                _countryCodes.Add("TCA", "TC");
                _countryCodes.Add("TCD", "TD");
                _countryCodes.Add("TGO", "TG");
                _countryCodes.Add("THA", "TH");
                _countryCodes.Add("TJK", "TJ");
                _countryCodes.Add("TKL", "TK");
                _countryCodes.Add("TKM", "TM");
                _countryCodes.Add("TLS", "TL");
                _countryCodes.Add("TON", "TO");
                _countryCodes.Add("TTO", "TT");
                _countryCodes.Add("TUN", "TN");
                _countryCodes.Add("TUR", "TR");
                _countryCodes.Add("TUV", "TV");
                _countryCodes.Add("TWN", "TW");
                _countryCodes.Add("TZA", "TZ");
                _countryCodes.Add("UGA", "UG");
                _countryCodes.Add("UKR", "UA");
                _countryCodes.Add("UMI", "UM");
                _countryCodes.Add("URY", "UY");
                _countryCodes.Add("USA", "US");
                _countryCodes.Add("UZB", "UZ");
                _countryCodes.Add("VAT", "VA");
                _countryCodes.Add("VCT", "VC");
                _countryCodes.Add("VEN", "VE");
                _countryCodes.Add("VGB", "VG");
                _countryCodes.Add("VIR", "VI");
                _countryCodes.Add("VNM", "VN");
                _countryCodes.Add("VUT", "VU");
                _countryCodes.Add("WLF", "WF");
                _countryCodes.Add("WSM", "WS");
                _countryCodes.Add("YEM", "YE");
                _countryCodes.Add("ZAF", "ZA");
                _countryCodes.Add("ZMB", "ZM");
                _countryCodes.Add("ZWE", "ZW");
                // "Sint" and "SXM" both map to "SX", so a reverse lookup from the two-letter value
                // is not unique.
                _countryCodes.Add("Sint", "SX");
            }
            /// <summary>
            /// Replaces the in-memory fields with the row GetContactData returns for _userId and
            /// Type. Text fields are first set to empty strings, so a NULL column ends up as ""
            /// rather than null.
            /// </summary>
            public void LoadDataFromDatabase()
            {
                // Stays null unless the country column holds text, so an empty or NULL country
                // clears CountryValue.
                Country? retVal = null;
                // The row is fetched before the fields are cleared, so an exception from the query
                // leaves the current values untouched.
                DataRow dataRow = GetContactData(_userId, Type);

                // Clearing goes through the setters, which sets HasChanged if any field held text;
                // the flag is only reset further down when a row was found.
                ZipCode = string.Empty;
                Town = string.Empty;
                Number = string.Empty;
                Phone = string.Empty;
                Mobile = string.Empty;
                EMail = string.Empty;
                Street = string.Empty;
                LockBox = string.Empty;

                // With no row, the fields stay empty, CountryValue keeps its previous value and
                // HasChanged is not reset.
                if (dataRow != null)
                {
                    // Each column is checked against DBNull before ToString so a NULL keeps the
                    // empty string set above.
                    if (dataRow["zipcode"] != DBNull.Value)
                    {
                        ZipCode = dataRow["zipcode"].ToString();
                    }
                    if (dataRow["town"] != DBNull.Value)
                    {
                        Town = dataRow["town"].ToString();
                    }
                    if (dataRow["streetnumber"] != DBNull.Value)
                    {
                        Number = dataRow["streetnumber"].ToString();
                    }
                    if (dataRow["phone"] != DBNull.Value)
                    {
                        Phone = dataRow["phone"].ToString();
                    }
                    if (dataRow["mobile"] != DBNull.Value)
                    {
                        Mobile = dataRow["mobile"].ToString();
                    }
                    if (dataRow["email"] != DBNull.Value)
                    {
                        EMail = dataRow["email"].ToString();
                    }
                    if (dataRow["streetname"] != DBNull.Value)
                    {
                        Street = dataRow["streetname"].ToString();
                    }
                    if (dataRow["lockbox"] != DBNull.Value)
                    {
                        LockBox = dataRow["lockbox"].ToString();
                    }

                    try
                    {
                        // DBNull.ToString returns an empty string, so a NULL country takes the
                        // same path as an empty one and leaves retVal null.
                        if (!string.IsNullOrEmpty(dataRow["country"].ToString()))
                        {
                            // Enum.Parse is case-sensitive here and also accepts numeric strings,
                            // e.g. "FRA" gives Country.FRA and "3" gives the member whose value is
                            // 3.
                            retVal = new Country?((Country)Enum.Parse(typeof(Country), dataRow["country"].ToString()));
                        }
                    }
                    catch (Exception)
                    {
                        // Any value that does not parse, e.g. "fra" or "XYZ", falls back to
                        // Country.D instead of failing the load.
                        retVal = new Country?(Country.D);
                    }

                    // Assigned after the try so both the parsed value and the fallback go through
                    // the setter.
                    CountryValue = retVal;
                    // The values just read match the database, so the record is marked unchanged
                    // after all the setters above.
                    HasChanged = false;
                }
            }

            /// <summary>
            /// Writes this record through sp_UpdateUsersContact and returns true only when the
            /// procedure returns 0. Empty text fields and a null country are left out of the
            /// parameter list instead of being sent as empty values, so the procedure receives only
            /// what has a value. Exceptions from the call propagate to the caller after the finally
            /// block runs.
            /// </summary>
            public bool SaveDataToDatabase(AppUser currentUser)
            {
                int result = -1;
                DbAccess dbAccess;

                // Reuses the caller's connection and transaction only when both were supplied, so
                // the write can be part of a larger transaction.
                if (Transaction != null && Connection != null)
                {
                    // Create DB access with established connection and transaction
                    dbAccess = new DbAccess(Connection, Transaction);
                }
                else
                {
                    // Create DB access with new DB connection
                    dbAccess = new DbAccess();
                }

                var parameters = new List<SqlParameter>();

                parameters.Add(new SqlParameter("@user_id", _userId));
                // For an enum, GetHashCode returns its underlying integer value, which is what the
                // procedure expects as the type id.
                parameters.Add(new SqlParameter("@contactType_id", Type.GetHashCode()));

                if (CountryValue != null)
                {
                    // ToString on the nullable enum gives the member name, e.g. Country.D is
                    // stored as "D", the same form LoadDataFromDatabase parses.
                    parameters.Add(new SqlParameter("@country", CountryValue.ToString()));
                }

                // A field cleared to "" is not sent at all.
                if (!string.IsNullOrEmpty(ZipCode))
                {
                    parameters.Add(new SqlParameter("@zipcode", ZipCode));
                }

                if (!string.IsNullOrEmpty(Town))
                {
                    parameters.Add(new SqlParameter("@town", Town));
                }

                if (!string.IsNullOrEmpty(Street))
                {
                    parameters.Add(new SqlParameter("@street", Street));
                }

                if (!string.IsNullOrEmpty(Number))
                {
                    parameters.Add(new SqlParameter("@number", Number));
                }

                if (!string.IsNullOrEmpty(Phone))
                {
                    parameters.Add(new SqlParameter("@phone", Phone));
                }

                if (!string.IsNullOrEmpty(Mobile))
                {
                    parameters.Add(new SqlParameter("@mobile", Mobile));
                }

                if (!string.IsNullOrEmpty(EMail))
                {
                    parameters.Add(new SqlParameter("@email", EMail));
                }

                if (!string.IsNullOrEmpty(LockBox))
                {
                    parameters.Add(new SqlParameter("@lockbox", LockBox));
                }

                // Without a current user, no modifier id is sent.
                if (currentUser != null)
                {
                    parameters.Add(new SqlParameter("@modifiedBy_user_id", currentUser.UserId));
                }

                try
                {
                    result = dbAccess.Execute("sp_UpdateUsersContact", parameters);
                }
                finally
                {
                    // Runs even when Execute throws, so a failed save still marks the record
                    // unchanged and the connection is always closed.
                    HasChanged = false;
                    dbAccess.CloseConnection();
                }

                // -1 is read as an unknown user id; the method still returns false.
                if (result == -1)
                {
                    log.WarnFormat("Given User {0} doesn't exists for creating/updating contact information", _userId.ToString());
                }

                // -2 is read as a rejected contact type id; the method still returns false.
                if (result == -2)
                {
                    log.WarnFormat("Given contactType_id {0} is not a valid type (business=1, personal=2) for the contact information", Type.GetHashCode().ToString());
                }

                // Any result other than 0, including the initial -1 if Execute reports nothing
                // else, returns false.
                return result == 0 ? true : false;
            }

            /// <summary>
            /// Runs sp_GetUserContactData and returns the first row of the first result table, or
            /// null when there is no table or no row. Extra rows are ignored.
            /// </summary>
            internal DataRow GetContactData(int userId, ContactType contactType)
            {
                DataRow dataRow = null;

                var parameters = new List<SqlParameter>();

                parameters.Add(new SqlParameter("@user_id", userId));
                // Sent as the enum's underlying integer, the same form SaveDataToDatabase uses.
                parameters.Add(new SqlParameter("@contactType_id", contactType.GetHashCode()));

                DbAccess dbAccess;

                // Same connection choice as SaveDataToDatabase: the shared connection and
                // transaction when both are set, otherwise a new connection.
                if (Transaction != null && Connection != null)
                {
                    // Create DB access with established connection and transaction
                    dbAccess = new DbAccess(Connection, Transaction);
                }
                else
                {
                    // Create DB access with new DB connection
                    dbAccess = new DbAccess();
                }

                try
                {
                    DataSet rows = null;
                    // The DataSet is returned through an out parameter; it may stay null, which
                    // the check below allows for.
                    dbAccess.GetDataSetRows(out rows, "sp_GetUserContactData", parameters);

                    // All three checks are needed so that a null set, a set with no tables or an
                    // empty table all yield null instead of throwing.
                    if (rows != null && rows.Tables.Count > 0 && rows.Tables[0].Rows.Count > 0)
                    {
                        dataRow = rows.Tables[0].Rows[0];
                    }
                }
                finally
                {
                    // Runs even when the query throws, so the connection is closed on every path
                    // before the row is returned.
                    dbAccess.CloseConnection();
                }

                // The returned DataRow stays readable after the connection closes because the
                // DataSet holds its data in memory.
                return dataRow;
            }
        }
    }
}
