using System;
using System.IO;
using System.Security.Cryptography;
using Microsoft.VisualBasic;

namespace App.Cryptography
{
    public static class CipherHelper
    {
        // True when this image was sent before: its digest is in the program's settings.
        // Else the digest is recorded and the answer is false.
        public static bool img_CHECKPAGE(string file)
        {
            string sdigest;

            using (var sha = SHA256.Create())
            using (var imgfile = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                sdigest = BitConverter.ToString(sha.ComputeHash(imgfile)).Replace("-", "");
            }

            if (Interaction.GetSetting("Lizard_ASMTBX", "File", sdigest) != "")
            {
                return true;
            }

            Interaction.SaveSetting("Lizard_ASMTBX", "File", sdigest, Path.GetFileName(file));
            return false;
        }
    }
}
