// Stand-in for Windows' data protection API behind the "DataProtectionConfigurationProvider"
// that Config.Save names: Mono's own provider of that name throws NotSupportedException. This one
// encrypts through ProtectedData for the current user. The app config of whatever runs Config
// registers it under that name in its configProtectedData section.
using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace BelbeRix.Stubs {
    public class DataProtectionConfigurationProvider : ProtectedConfigurationProvider {
        public override XmlNode Encrypt(XmlNode node) {
            var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(node.OuterXml), null, DataProtectionScope.CurrentUser);
            var encrypted = new XmlDocument().CreateElement("EncryptedData");
            encrypted.InnerText = Convert.ToBase64String(cipher);
            return encrypted;
        }

        public override XmlNode Decrypt(XmlNode encryptedNode) {
            var plain = ProtectedData.Unprotect(Convert.FromBase64String(encryptedNode.InnerText), null, DataProtectionScope.CurrentUser);
            var document = new XmlDocument();
            document.LoadXml(Encoding.UTF8.GetString(plain));
            return document.DocumentElement;
        }
    }
}
