using System;

namespace DrariRix.Statics
{
    public static class Constant
    {
        //The company server's address, from the setting DRARIRIX_SERVER.
        public static string ServerURL
        {
            get
            {
                var url = Environment.GetEnvironmentVariable("DRARIRIX_SERVER");
                if (string.IsNullOrEmpty(url))
                    url = "http://localhost:5080/";

                return url.EndsWith("/") ? url : url + "/";
            }
        }

        public static string ServiceURL => ServerURL + "api/";
        public static string PhotoURL => ServerURL + "photos/";
        public static string FCMURL => ServiceURL + "register_device";
        public static string RemoteHost => new Uri(ServerURL).Host;

        public static readonly string SFLicenseKey = string.Empty;
        public static readonly string PlayStoreId = "com.britera.parent";
        public static readonly string AppleStoreId = "1480562373";
        public static readonly string CopyrightText = "© BRITERA. All rights reserved.";
    }
}
