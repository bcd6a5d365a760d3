/*
 * Reads API authorization settings, chiefly a JSON map from role id to the list of functions that
 * role may call through the API. The map is parsed once, when ApiAuthorizationSettings is
 * constructed, and then served read-only.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using WELRODOR.Utils;
using Veldabex.Core.Enums;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using System.Runtime.InteropServices;

namespace Veldabex.BizObjects.Configuration
{
    [ComVisible(true)]
    public class ApiSettings : ConfigurationReader
    {
        public ApiSettings(Func<String, String> settingReader) : base(settingReader)
        {
        }

        public ApiAuthorizationSettings AuthorizationSettings
        {
            get { return new ApiAuthorizationSettings(_settingReader); }
        }
    }

    [ComVisible(true)]
    public class ApiAuthorizationSettings : ConfigurationReader 
	{
        private readonly ReadOnlyDictionary<int, List<Function>> _allowedRoleFunctions; 

        /// <summary>
        /// A missing or empty "AllowedApiRoleFunctions" leaves an empty map. Otherwise JSON such as
        /// {"3":["A","B"]} becomes key 3 with each name turned into a Function value by
        /// CommonHelper.ParseEnum. A parse failure here surfaces from the constructor.
        /// </summary>
        public ApiAuthorizationSettings (Func<String, String> settingReader) : base(settingReader)
		{
            String allowedApiRoleFunctions = settingReader("AllowedApiRoleFunctions");
            Dictionary<int, List<string>> dict = new Dictionary<int, List<string>>();
            if (!string.IsNullOrEmpty(allowedApiRoleFunctions))
            {
                dict = JsonConvert.DeserializeObject<Dictionary<int, List<string>>>(allowedApiRoleFunctions);
            }
            _allowedRoleFunctions = new ReadOnlyDictionary<int, List<Function>>(dict.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Select(v => CommonHelper.ParseEnum<Function>(v, true)).ToList()));
		}

        /// <summary>
        /// Only the outer dictionary is read-only; the inner lists are ordinary List instances that
        /// callers could still change.
        /// </summary>
        public ReadOnlyDictionary<int, List<Function>> AllowedRoleFunctions
        {
            get { return _allowedRoleFunctions; }
        }
    }
}
