/*
 * Reads the default sensitivity level applied to mail headers built from templates.
 */
using System;
using System.Runtime.InteropServices;
using Veldabex.BizObjects.Mail;

namespace Veldabex.BizObjects.Configuration
{
    [ComVisible(true)]
    public class MailTemplateSettings : ConfigurationReader
    {
        internal MailTemplateSettings(Func<String, String> settingReader ) : base ( settingReader ) 
        {
        }

        /// <summary>
        /// The key is used as both the specific and the fallback key, so an empty value is read
        /// twice before Normal is returned.
        /// </summary>
        public MessageHeader.MessageSensitivityLevel GetMailHeaderSensitivity()
        {
            var setting = new DynamicConfigurationValue()
            {
                Key = "AdminTool.DefaultValues.MailTemplates.MailHeaderSensitivity"
            };

            return new FallbackConfigurationReader<MessageHeader.MessageSensitivityLevel>(_settingReader)
            {
                SpecificValue = setting,
                FallbackValue = setting,
                DefaultValue = MessageHeader.MessageSensitivityLevel.Normal
            }.Value;
        }
    }
}
