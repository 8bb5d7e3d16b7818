using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Data;
using GenericDBManipulation;
using FT.GenericBL;

namespace RMSComp
{
    /// <summary>
    /// Common helper methods.
    /// </summary>
    internal class CommonMethods
    {

        #region constructor
        public CommonMethods()
        {
        }
        #endregion

        /// <summary>
        /// Sets the User information
        /// </summary>
        /// <param name="strUserId"></param>
        ///  <param name="strGroupId"></param>
        /// <param name="bXPlazaEnabled"></param>
        /// <returns></returns>
        public static UserInfo SetUserInfo(string strUserId, string strGroupId, bool bXPlazaEnabled)
        {
            // Stays null if the UserInfo constructor throws, so callers get null rather than an
            // exception.
            UserInfo objNewUserInfo = null;
            try
            {
                // The group id is passed on only when XPlaza is enabled; otherwise an empty string
                // takes its place.
                if(bXPlazaEnabled)
                {
                    objNewUserInfo = new UserInfo(strUserId, strGroupId, ConfigParams.SINGLE_INTERFACE_FLAG, null);
                }
                else
                {
                    objNewUserInfo = new UserInfo(strUserId, "", ConfigParams.SINGLE_INTERFACE_FLAG, null);
                }
                return objNewUserInfo;
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("CommonMethods.cs", "SetUserInfo", ConfigParams.EXCEPTION_STACKTRACE_STATUS, ex);
                return objNewUserInfo;
            }
        }

        /// <summary>
        /// This function  Decrypts the data
        /// </summary>
        /// <param name="sDatatoDecrypt">Data to be decrypted</param>
        /// <returns>Decrypted Data</returns>
        public static String Decrypting(String sDatatoDecrypt)
        {

            // DES takes an 8-byte key and an 8-byte IV, and ASCII gives one byte per character, so
            // each literal must stay exactly eight characters long.
            byte[] sKey = Encoding.ASCII.GetBytes("KEYHERE1");
            byte[] sIV = Encoding.ASCII.GetBytes("IVHERE01");


            //declare a decryptor by calling  DESCryptoServiceProvider and its method decryptor for CryptoStream
            ICryptoTransform objDecryptor;
            DESCryptoServiceProvider objDES = new DESCryptoServiceProvider();
            // Nothing here is caught: input that is not Base64, a wrong key or bad padding throws
            // straight to the caller.
            objDecryptor = objDES.CreateDecryptor(sKey, sIV); // passing the keys 

            // transfering to byte[] to through descryption(Decoding)
            byte[] FromBase64Bytes = Convert.FromBase64String(sDatatoDecrypt);

            //declare and stream and converting the encrypted dataString to decrypted DataString
            MemoryStream msDecrypt;
            msDecrypt = new MemoryStream();
            CryptoStream csDecrypt = new CryptoStream(msDecrypt, objDecryptor, CryptoStreamMode.Write);

            //Decrypting (Unencode)
            csDecrypt.Write(FromBase64Bytes, 0, FromBase64Bytes.Length);
            // Flushing the final block strips the padding and writes the last block into
            // msDecrypt. ToArray below still works after Close.
            csDecrypt.FlushFinalBlock();
            csDecrypt.Close();

            //UnEncoding using sTR
            return UTF8Encoding.UTF8.GetString(msDecrypt.ToArray());

        }
    }
}
