/*
 * Manages the application's license key, which is kept as a value under a per-user registry key.
 * It gets a demo key or activates a purchased one from a web service through RestSharp, writes the
 * returned text to the registry, and checks the stored key locally with SeriousBit's
 * SerialsManager. Every public method returns a Tuple whose Item1 is success and whose Item2 is a
 * message for the user. Exceptions are caught and turned into failure messages rather than thrown.
 * The registry key must already exist, because the code here only opens it and never creates it.
 */
using System;
using System.Windows;
using Microsoft.Win32;
using SeriousBit.Licensing;
using System.Xml.Serialization;



namespace ObriLor.Helpers
{
    public static class LicenseHelper
    {

       /// <summary>
       /// Makes sure some license value exists. If the value is absent, it asks the server for a
       /// demo key and stores it. If any value is present, it reports success without contacting
       /// the server, whether or not that key is still valid.
       /// </summary>
       public static Tuple<bool, string> generateDemoLicense()
        {
          

            try
            {

              
      
                    // The key is opened writable because a fetched key may be written back below.
                    // A null result means the key is missing, and nothing is created.
                    RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\TVble", true);

                    if (rk == null)
                        return new Tuple<bool, string>(false, "Failed locating license, possibly TVble was not installed correctly on this machine");

                    // "EMPTY" is the fallback GetValue returns when the value is absent, so the
                    // comparison below detects a missing license.
                    string license = rk.GetValue("LICENSE-KEY", "EMPTY").ToString();

                    if (license == "EMPTY")
                    {

                        var client = new RestSharp.RestClient("http://www.tvble.example");
                        var restRequest = new RestSharp.RestRequest("/api/license/demo");
                       RestSharp.IRestResponse restResponse = client.Execute(restRequest);


                            // A non-OK status and a null body both count as failure, and in either
                            // case the registry is left unchanged.
                            if(restResponse.StatusCode != System.Net.HttpStatusCode.OK || restResponse.Content == null)
                              return new Tuple<bool, string>(false, "Failed generating demo license, please contact TVble support");



                            // The tracker event is sent before the value is written, so if
                            // SetValue throws, the event has still been recorded and the catch
                            // block reports the failure.
                            Trackerbird.Tracker.App.KeyStatusChange(Trackerbird.Tracker.KeyType.License_Created, false, true);
                            // Double quotes are stripped from the response body so only the bare
                            // key text is stored.
                            rk.SetValue("LICENSE-KEY", restResponse.Content.Replace("\"", ""));


                            return new Tuple<bool, string>(true, "license created");

                    }


                    return new Tuple<bool, string>(true, "license exists");



            }
            catch (Exception ex)
            {
                return new Tuple<bool, string>(false, "Failed generating demo license\n" + ex.Message);
            }
        }


  

      /// <summary>
      /// Sends the purchase details to the activation endpoint. On an OK, non-null response, it
      /// overwrites any stored key with the returned one.
      /// </summary>
      public static Tuple<bool, string> ActivateLicense(string username, string password, string transactionId)
      {

         try
         {

            var client = new RestSharp.RestClient("http://www.tvble.example");
            // The three arguments are appended to the query string unchanged.
            var restRequest = new RestSharp.RestRequest("/api/license/activate?username="+username+"&password="+password+"&transactionId="+transactionId);
            RestSharp.IRestResponse restResponse = client.Execute(restRequest);

            // On failure, the server body is appended to the message, or "empty response" when the
            // body is null, so the user sees the server's reason.
            if(restResponse.StatusCode != System.Net.HttpStatusCode.OK || restResponse.Content == null)
               return new Tuple<bool, string>(false, "Failed activating license, please contact TVble support\n" + (restResponse.Content ?? "empty response"));
            else
            {

                 // The registry is touched only after a successful response, so a failed
                 // activation keeps the previous key.
                 RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\TVble", true);

                    if (rk == null)
                        return new Tuple<bool, string>(false, "Failed locating license, possibly TVble was not installed correctly on this machine");


                     rk.SetValue("LICENSE-KEY", restResponse.Content.Replace("\"", ""));
                     Trackerbird.Tracker.App.KeyStatusChange(Trackerbird.Tracker.KeyType.License_Updated, false, true);
                     return new Tuple<bool, string>(true, "License activated correctly");
            }

       


        }
        catch (Exception ex)
        {
            // Any exception, whether from the request or the registry write, yields this generic
            // message.
            return new Tuple<bool, string>(false, "Error generating license");
        }

      }

      /// <summary>
      /// Sends the stored key together with the purchase details to the validation endpoint.
      /// Success depends only on an OK status and a non-null body; the response content is neither
      /// read nor stored.
      /// </summary>
      public static Tuple<bool, string> OnlineValidate(string username, string password, string transactionId)
      {

         try
         {

            RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\TVble", true);
            if (rk == null)
                return new Tuple<bool, string>(false, "License not correctly installed please contact vendor to obtain a license");

            // GetValue without a default returns null for a missing value, so ToString then throws
            // and the catch block reports the failure.
            string license = rk.GetValue("LICENSE-KEY").ToString();


            var client = new RestSharp.RestClient("http://www.tvble.example");
            var restRequest = new RestSharp.RestRequest("/api/license/validate?license="+license+"&username="+username+"&password="+password+"&transactionId="+transactionId);
            RestSharp.IRestResponse restResponse = client.Execute(restRequest);

            if(restResponse.StatusCode != System.Net.HttpStatusCode.OK || restResponse.Content == null)
               return new Tuple<bool, string>(false, "Failed validating license, please contact TVble support\n" + (restResponse.Content ?? "empty response"));
            else
            {

                     Trackerbird.Tracker.App.KeyStatusChange(Trackerbird.Tracker.KeyType.License_Updated, false, true);
                     return new Tuple<bool, string>(true, "License activated correctly");
            }

       


        }
        catch (Exception ex)
        {
            return new Tuple<bool, string>(false, "Error validating license\n"+ex.Message);
        }

      }

      /// <summary>
      /// This name and key pair is handed to SerialsManager in ValidateLicense, and publicKey is
      /// assigned to the manager before any key is read.
      /// </summary>
      public static string developerKey = "YOUR-DEVELOPER-KEY";
      public static string developerName = "TVble";
      public static string publicKey = "YOUR-PUBLIC-KEY";

        /// <summary>
        /// ValidateLicense sets this to true when a dated license carries the info "demo". The code
        /// here never sets it back to false.
        /// </summary>
        public static bool isDemo = false;


        /// <summary>
        /// Checks the stored key offline. Keys with an expiration date are judged only by
        /// IsSerialExpired and get a message with the days left. Keys without one are judged by
        /// IsValid.
        /// </summary>
        public static Tuple<bool,string> ValidateLicense()
        {


           SerialsManager manager = new SerialsManager(developerName, developerKey);
           manager.PublicKey = publicKey;

           try
           {

            RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\TVble", true);
            if (rk == null)
                return new Tuple<bool, string>(false, "License not correctly installed please contact vendor to obtain a license");

            string license = rk.GetValue("LICENSE-KEY").ToString();

            // Just using the values read from the registry

            string info = manager.GetInfo(license);

            // Dated keys always return from this branch, so IsValid below runs only for keys
            // without an expiration date.
            if (manager.HasExpirationDate(license))
            {


                if (info == "demo") isDemo = true;


                DateTime date = manager.GetExpirationDate(license);
                // Days is the whole-day difference. A key expiring 10 days after today gives 10,
                // and one that expired 3 days ago gives -3.
                TimeSpan video = date - DateTime.Today;


                string licensedBy = "Licensed by: TVble (welreVia Consulting)\r\n";
                licensedBy += "Days remaining until license expires: " + video.Days;

                // An expired key still returns the days-remaining text, now zero or negative, plus
                // the purchase prompt, with Item1 false.
                if (manager.IsSerialExpired(license))
                {
                    licensedBy += "Please visit http://www.tvble.example to purchase the full version.";

                    Trackerbird.Tracker.App.KeyStatusChange(Trackerbird.Tracker.KeyType.License_Expired, false, true);


                    return new Tuple<bool,string>(false,licensedBy);
                      
                }

                return new Tuple<bool, string>(true, licensedBy);

            }

            if (manager.IsValid(license))
            {

                string LicensedBy = "TVble is licensed.\n";


                return new Tuple<bool, string>(true,LicensedBy);
            }


                // Reached only for an undated key that fails IsValid. It is reported with the same
                // expired event as a lapsed dated key.
                Trackerbird.Tracker.App.KeyStatusChange(Trackerbird.Tracker.KeyType.License_Expired, false, true);
                return new Tuple<bool, string>(false,"License validation failed, please contact vendor to obtain a license.");

          
            }
            catch (Exception ex)
            {
                return new Tuple<bool, string>(false,"Failed validating license: " + ex.Message);
            }





        }

    }
}
