/*
 * Talks to a back-office web API for a delivery app. It pulls the signed-in driver's orders and a
 * settings list, and it pushes delivered orders, GPS logs, temperature readings, device details,
 * proof-of-delivery photos and the local log file. Each call reads the host, bearer token and user
 * name from SecureStorageService under the key fields. It builds an absolute URI from the host
 * plus a root-relative path and sends one request through a client from IHttpClientFactory.
 * GetRoutes and GetSettings refill shared list fields and return those same instances.
 * PostPODPhotos uploads each order's images through UploadImageAsync before ProcessImages links
 * them and the local files are deleted.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CommunityToolkit.Maui.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Devices;

using DrariTro.Service;
using DrariTro.SQL;

namespace DrariTro.Services
{
    /// <summary>
    /// Implements IDataSyncService over HTTP. Each public method reads its own credentials from
    /// secure storage, so methods can be called in any order once the host, token and user name
    /// have been saved.
    /// </summary>
    public class RouteService : IDataSyncService
    {
        /// <summary>
        /// Each method asks the factory for a fresh HttpClient, so per-call settings such as the
        /// Timeout in ProcessImages stay on that one client.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;
        /// <summary>
        /// Source of the locally stored orders and GPS logs that the Post methods upload.
        /// </summary>
        private readonly DBStorageService _dbStorageService;

        /// <summary>
        /// GetRoutes clears and refills this list and returns it, so every caller holds the same
        /// instance and sees its contents replaced by the next successful GetRoutes.
        /// </summary>
        List<Model.Order> routeList = new();
        /// <summary>
        /// GetSettings refills and returns this list. After an error response it is returned
        /// unchanged, still holding the previous call's settings, or empty if none succeeded.
        /// </summary>
        List<Model.SettingsList> settingsList = new();
        
        /// <summary>
        /// The next three keys name the temperature values in secure storage that PostTemperatures
        /// reads. It posts only when the date is present along with at least one of the two
        /// readings.
        /// </summary>
        string startTempKey = "StartTemperature";
        string endTempKey = "EndTemperature";
        string tempDateKey = "TemperatureDate";
        
        /// <summary>
        /// Credential and identity keys shared by every request method. UserName doubles as the
        /// email address sent in userEmailAddress headers and payloads.
        /// </summary>
        string userNameKey = "UserName";
        string tokenKey = "Token";
        string hostKey = "Host";
        /// <summary>
        /// Key under which PostDeviceLog persists a generated device identifier, so the same id is
        /// reported on every later call.
        /// </summary>
        string guidKey = "GUID";

        public RouteService( DBStorageService dbStorageService,  IHttpClientFactory httpClientFactory)
        {
            _dbStorageService = dbStorageService;
            _httpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// The back office is the one order source besides the device's own database.
        /// </summary>
        public int SyncSourcePriority => 1;

        /// <summary>
        /// Finds the order with that purchase-order number on the signed-in driver's route.
        /// </summary>
        public async Task<Model.Order> FetchAndLogOrderDetailsAsync(int orderNumber)
        {
            // Reuses GetRoutes, so the lookup covers only orders in groups assigned to the current
            // user. A null result from a missing host, missing token or failed request leads to
            // null here.
            var orders = await GetRoutes();
            // The match is an exact string comparison. For example, 42 becomes "42" and matches a
            // PurchaseOrderNumber of "42", but not one stored as "0042".
            var order = orders?.FirstOrDefault(o => o.PurchaseOrderNumber == orderNumber.ToString());
            LoggingService.LogInfo(order == null ? $"Order {orderNumber} not found on the back office" : $"Order {orderNumber} fetched from the back office: {order.DocumentId}");
            return order;
        }
        
        /// <summary>
        /// Sends all locally stored orders with their lines to the back office in one POST. It
        /// returns true when there is nothing to send or the server accepts the upload, and false
        /// on any non-success status.
        /// </summary>
        public async Task<bool> PostDeliveries()
        {
            var ordersWithLines = await _dbStorageService.GetOrdersWithLinesAsync(true);
            
            // An empty local set counts as success, and no request is made.
            if (ordersWithLines.Count == 0)  
                return true;
            
            SecureStorageService secureStorageService = new SecureStorageService();
            var host = await secureStorageService.Get(hostKey);
            var token = await secureStorageService.Get(tokenKey);
            var userName = await secureStorageService.Get(userNameKey);
            // The leading slash makes this path replace any path on the configured host. A host
            // that ends in /app/ still posts to /api/values/1 at the host root. The same pattern
            // is used by every endpoint below.
            string endpoint = $"/api/values/1";
            
            // Combine the base URI with the endpoint
            Uri baseUri = new Uri(host);
            Uri fullUri = new Uri(baseUri, endpoint);

            var client = _httpClientFactory.CreateClient();
            var request = new HttpRequestMessage(HttpMethod.Post, fullUri);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            
            // The upload reuses the Route shape that GetRoutes downloads, wrapped around a single
            // synthetic group.
            var route = new Model.Route();
            route.LastSyncronisation = DateTime.Today;
            route.User = userName;
            
            var orderGroups = new List<Model.Ordergroup>();

            // Every local order goes into this one group, dated today and tagged with the user
            // name as its email address. Its Name is left empty.
            var orderGroup = new Model.Ordergroup()
            {
                Name = "",
                DeliveryDate = DateTime.Today,
                Orders = ordersWithLines,
                AppEmailAddress = userName
            };
            
            orderGroups.Add(orderGroup);
            route.orderGroups = orderGroups;
            
            var jsonString = JsonSerializer.Serialize(route);
            var content = new StringContent(jsonString, Encoding.UTF8, "application/json");
            request.Content = content;
            
            // Exceptions from the transport are not caught here and reach the caller. Only HTTP
            // status codes are turned into a true or false result.
            var response = await client.SendAsync(request);
            
            if (response.IsSuccessStatusCode)
            {
                ToastService.DisplaySnackMessage("Data Uploaded Successful", 2, 3);
                return true;
            }
            else
            {
                ToastService.DisplaySnackMessage("Something Went Wrong\n" + response.ReasonPhrase, 1, 3);
            }
            
            return false;
        }

        /// <summary>
        /// Downloads the route from the same endpoint that PostDeliveries posts to. It keeps only
        /// orders in groups whose AppEmailAddress matches the stored user name. It returns null
        /// when the host or token is missing or the server replies with an error, and otherwise
        /// returns the shared routeList.
        /// </summary>
        public async Task<List<Model.Order>> GetRoutes()
        {
            string host;
            string token;
            string userName;
            
            
            SecureStorageService secureStorageService = new SecureStorageService();
            host = await secureStorageService.Get(hostKey);
            token = await secureStorageService.Get(tokenKey);
            userName = await secureStorageService.Get(userNameKey);

            // Both guards return before any URI is built, so a missing host never reaches new Uri
            // and a missing token never reaches the Authorization header.
            if (host == null)  {
                ToastService.DisplayMessage("Host has not been configured in settings", ToastDuration.Short);
                return null;
            }

            if (token == null) {
                ToastService.DisplayMessage("Token Failure! Please try signing in again", ToastDuration.Short);
                return null;
            }

            string endpoint =  $"/api/values/1";
            
            // Combine the base URI with the endpoint
            Uri baseUri = new Uri(host);
            Uri fullUri = new Uri(baseUri, endpoint);
              
            // Working API
            var client = _httpClientFactory.CreateClient();
            var request = new HttpRequestMessage(HttpMethod.Get, fullUri); 
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The server receives the user's email in a custom header as well as the bearer token.
            request.Headers.Add("userEmailAddress", userName);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*"));
            
            var response = await client.SendAsync(request);
            
            if (response.IsSuccessStatusCode)
            {
                LoggingService.LogInfo("GetRoutes: Success - " + response.StatusCode.ToString());
                
                var content = await response.Content.ReadAsStringAsync();
            
                // Property names are matched case-insensitively, so the server may send camelCase
                // or PascalCase fields.
                var route = JsonSerializer.Deserialize<Model.Route>(content, new JsonSerializerOptions{PropertyNameCaseInsensitive = true});
                
                // A route with no groups still falls through. The list is cleared and the method
                // returns an empty list, not null, so callers can tell "no orders" apart from a
                // failed request.
                if (route.orderGroups == null || route.orderGroups.Count < 1)
                    ToastService.DisplayMessage("No Orders Found", ToastDuration.Short);

                // Cleared only on success. The error branch returns null and leaves the previous
                // contents in place.
                if (routeList != null)
                {
                    routeList.Clear();
                }

                foreach (var orderGroup in route.orderGroups ?? new List<Model.Ordergroup>())
                {
                    // This is written once per group, so the stored text ends up holding the last
                    // group's delivery date. For example, 5 March gives "Sync Date: 05 March",
                    // with the month name following the current culture.
                    await secureStorageService.Save("SyncDateString", "Sync Date: " + orderGroup.DeliveryDate.ToString("dd MMMM"));
                    
                    // Comparing upper-cased copies makes the email match case-insensitive, so
                    // "Driver@X" matches "driver@x".
                    if (orderGroup.AppEmailAddress.ToUpper() == userName.ToUpper())
                    {
                        foreach (var order in orderGroup.Orders)
                            routeList.Add(order);
                    }
                }
            }
            else
            {
                ToastService.DisplaySnackMessage("Error Getting Routes: " + response.StatusCode.ToString(), 1, 10);
                LoggingService.LogInfo("GetRoutes: Error - " + response.StatusCode.ToString());
                return null;
            }
            
            return routeList;
        }
        
        /// <summary>
        /// Fetches the server's settings list with bearer authentication only, with no user header.
        /// It returns null when the host or token is missing, and otherwise returns the shared
        /// settingsList field.
        /// </summary>
        public async Task<List<Model.SettingsList>> GetSettings()
        {
            string host;
            string token;
            
            
            SecureStorageService secureStorageService = new SecureStorageService();
            host = await secureStorageService.Get(hostKey);
            token = await secureStorageService.Get(tokenKey);
            
            if (host == null)
            {
                ToastService.DisplayMessage("Host has not been configured in settings", ToastDuration.Short);
                return null;
            }

            if (token == null)
            {
                ToastService.DisplayMessage("Token Failure! Please try signing in again", ToastDuration.Short);
                return null;
            }
            
            string endpoint =  $"/api/settings/";
            
            // Combine the base URI with the endpoint
            Uri baseUri = new Uri(host);
            Uri fullUri = new Uri(baseUri, endpoint);
            
              
            // Working API
            var client = _httpClientFactory.CreateClient();
            var request = new HttpRequestMessage(HttpMethod.Get, fullUri); 
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            
            var response = await client.SendAsync(request);
            
            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
            
                var setting = JsonSerializer.Deserialize<Model.Settings>(content, new JsonSerializerOptions{PropertyNameCaseInsensitive = true});
                
                // Cleared before the count check, so an empty server list leaves the field empty
                // and shows a toast, and the method still returns the list.
                settingsList.Clear();
                
                if (setting.settingsList.Count < 1)
                    ToastService.DisplayMessage("No Settings Found", ToastDuration.Short);

                foreach (var s in setting.settingsList) 
                    settingsList.Add(s);
            }
            else
            {
                // On an error status only a snack message is shown. The method still returns the
                // settingsList field.
                ToastService.DisplaySnackMessage("Error Getting Routes " + response.StatusCode.ToString(), 1, 10);
            }
            
            
            return settingsList;
        }

        /// <summary>
        /// Posts every GPS log held in the local database as one JSON array. It returns true when
        /// there are none or the server accepts them, and false on an error status or an
        /// HttpRequestException. The logs are not removed from the database here.
        /// </summary>
        public async Task<bool> PostGPSLog()
        {
            var gpsLogs = await _dbStorageService.GetGPSLogs();
            
            // No request is made when the database has no logs. This is reported to the user and
            // counted as success.
            if (gpsLogs.Count == 0)
            {
                LoggingService.LogInfo("No GPS Logs to sync");
                ToastService.DisplayMessage("No GPS Logs to sync", ToastDuration.Short);
                return true;
            }
            
            SecureStorageService secureStorageService = new SecureStorageService();
            string host = await secureStorageService.Get(hostKey);
            string token = await secureStorageService.Get(tokenKey);
            var userEmail = await secureStorageService.Get(userNameKey);
            
            string endpoint = $"/api/gps/";
            
           
            // Combine the base URI with the endpoint
            Uri baseUri = new Uri(host);
            Uri fullUri = new Uri(baseUri, endpoint);
            
            var client = _httpClientFactory.CreateClient();
            var request = new HttpRequestMessage(HttpMethod.Post, fullUri);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // Like GetRoutes, the user's email travels in a custom header alongside the bearer
            // token.
            request.Headers.Add("userEmailAddress", userEmail);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            
            var jsonString = JsonSerializer.Serialize(gpsLogs);
            var content = new StringContent(jsonString, Encoding.UTF8, "application/json");
            request.Content = content;
            
            try
            {
                var response = await client.SendAsync(request);
    
                if (response.IsSuccessStatusCode)
                    return true;

                // The response body is read so the server's error text can be logged and shown in
                // the snack message along with the reason phrase.
                var responseContent = await response.Content.ReadAsStringAsync();

                LoggingService.LogInfo("GPS Post Error " + response.ReasonPhrase + " - " + responseContent);
                ToastService.DisplaySnackMessage("Error Posting GPS Log\n" + response.ReasonPhrase + "\n" + responseContent, 1, 10);
                return false;
            }
            catch (HttpRequestException e)
            {
                LoggingService.LogError("GPS Post Error 2" , e);
                ToastService.DisplaySnackMessage("GPS Sync error: " + e.Message, 1, 3);
                return false;
            }
        }

        /// <summary>
        /// Posts the temperature readings held in secure storage. It returns true only when a
        /// request was sent and succeeded. With no stored date, or with neither reading stored, it
        /// returns false without contacting the server.
        /// </summary>
        public async Task<bool> PostTemperatures()
        {
            SecureStorageService secureStorageService = new SecureStorageService();
            var startTemperature  = await secureStorageService.Get(startTempKey);
            var endTemperature = await secureStorageService.Get(endTempKey);
            var temperatureDate = await secureStorageService.Get(tempDateKey);
            var userEmailAddress = await secureStorageService.Get(userNameKey);
            
            // A date with one reading is enough. For example, a start temperature with no end
            // temperature is still posted, and the missing reading serializes as null.
            if (temperatureDate != null && (startTemperature != null || endTemperature != null))
            {
                string host = await secureStorageService.Get(hostKey);
                string token = await secureStorageService.Get(tokenKey);
                var user = await secureStorageService.Get(userNameKey);
            
                string endpoint =  $"/api/TemperatureLogging/";
            
                // Combine the base URI with the endpoint
                Uri baseUri = new Uri(host);
                Uri fullUri = new Uri(baseUri, endpoint);

                // All four values are the raw strings from secure storage, sent as-is without
                // parsing.
                var temperatureData = new Model.TemperatureData
                {
                    startTemperature = startTemperature,
                    endTemperature = endTemperature,
                    temperatureDate = temperatureDate,
                    userEmailAddress = userEmailAddress,
                };
                
                var jsonString = JsonSerializer.Serialize(temperatureData);
                var client = _httpClientFactory.CreateClient();
                var request = new HttpRequestMessage(HttpMethod.Post, fullUri)
                {
                    Content = new StringContent(jsonString, Encoding.UTF8, "application/json")
                };
            
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            
                // Only HttpRequestException is turned into false. Other exceptions from SendAsync
                // reach the caller.
                try
                {
                    var response = await client.SendAsync(request);
            
                    if (response.IsSuccessStatusCode)
                    {
                        return true;
                    }
                    else
                    {
                        var responseContent = await response.Content.ReadAsStringAsync();
                        ToastService.DisplaySnackMessage( "Error Posting Temperature Data\n" + response.ReasonPhrase + "\n" + responseContent, 1, 10);
                        return false;
                    }
                }
                catch (HttpRequestException e)
                {
                    ToastService.DisplaySnackMessage("Temperature Sync error: " + e.Message, 1, 3);
                    return false;
                }
                
            }
            return false;
        }

        /// <summary>
        /// Reports this device's identity, platform details and app version to the server. It gives
        /// no result, and the response status is not checked.
        /// </summary>
        public async Task PostDeviceLog()
        {
            SecureStorageService secureStorageService = new SecureStorageService();
            
            var userEmailAddress = await secureStorageService.Get(userNameKey);
            string host = await secureStorageService.Get(hostKey);
            string token = await secureStorageService.Get(tokenKey);

            var guid = await secureStorageService.Get(guidKey);

            // The identifier is created once and saved, so every later call reuses it. Clearing
            // secure storage yields a new id on the next call.
            if (string.IsNullOrEmpty(guid))
            {
                guid = Guid.NewGuid().ToString();
                await secureStorageService.Save(guidKey, guid);
            }
            
            var endpoint = "/api/DeviceLog/";
            
            var baseUri = new Uri(host);
            var fullUri = new Uri(baseUri, endpoint);
            
            var client = _httpClientFactory.CreateClient();
            
            var request = new HttpRequestMessage(HttpMethod.Post, fullUri);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            
            var deviceLog = new Model.DeviceLog
            {
                UserEmailAddress = userEmailAddress,
                DeviceId = guid,
                DateStamp =  DateOnly.FromDateTime(DateTime.Now),
                TimeStamp = TimeOnly.FromDateTime(DateTime.Now),
                DeviceName = DeviceInfo.Name,
                DeviceModel = DeviceInfo.Model,
                DeviceOS = DeviceInfo.Platform.ToString(),
                DeviceOSVersion = DeviceInfo.VersionString,
                DeviceManufacturer = DeviceInfo.Manufacturer,
                DeviceAppVersion = Microsoft.Maui.ApplicationModel.AppInfo.VersionString,
                DeviceAppBuild = Microsoft.Maui.ApplicationModel.AppInfo.BuildString,
                DeviceAppName = Microsoft.Maui.ApplicationModel.AppInfo.Name,
                DeviceAppPackageName = Microsoft.Maui.ApplicationModel.AppInfo.PackageName
            };
            
            var jsonString = JsonSerializer.Serialize(deviceLog);
            var content = new StringContent(jsonString, Encoding.UTF8, "application/json");
            request.Content = content;

            try
            {
                // The response is discarded. Only transport failures raised as
                // HttpRequestException are shown to the user.
                await client.SendAsync(request);
            }
            catch (HttpRequestException e)
            {
                ToastService.DisplaySnackMessage("Error Syncing Device Info: " + e.Message, 1, 3);
            }
        }

        /// <summary>
        /// Posts the given image files as one multipart request and returns whether the server
        /// accepted it. The documentId parameter does not appear in the request, so the server sees
        /// only the file names.
        /// </summary>
        public async Task<bool> UploadImageAsync(List<string> AllOrdersPODFilePaths, int documentId)
        {
            SecureStorageService secureStorageService = new SecureStorageService();
            
            var userEmailAddress = await secureStorageService.Get(userNameKey);
            string host = await secureStorageService.Get(hostKey);
            string token = await secureStorageService.Get(tokenKey);
            
            var userName = await secureStorageService.Get(userNameKey);
            
            var endpoint = $"/api/PODImageUpload/";
            
            
            // Combine the base URI with the endpoint
            Uri baseUri = new Uri(host);
            Uri fullUri = new Uri(baseUri, endpoint);
            
            var client = _httpClientFactory.CreateClient();
            var request = new HttpRequestMessage(HttpMethod.Post, fullUri);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            
            // Created outside the try so the finally block can dispose it. Disposing multipart
            // content also disposes each StreamContent added to it, which closes the file streams
            // opened below.
            var content = new MultipartFormDataContent();
            
            try
            {
                foreach (var filePath in AllOrdersPODFilePaths)
                {
                    // A missing file is written to the console and skipped. If none of the paths
                    // exist, the request is still sent, with an empty multipart body.
                    if (File.Exists(filePath))
                    {
                        var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                        var imageContent = new StreamContent(fileStream);
                        // Every part is labelled image/jpeg whatever the file's real format.
                        imageContent.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
                        var contentDisposition = new ContentDispositionHeaderValue("form-data");
                        // Each part shares the field name pODImageFiles, so the server receives
                        // them as one collection of files. The name and file name are wrapped in
                        // literal quotes.
                        contentDisposition.Name = "\"pODImageFiles\"";
                        contentDisposition.FileName = $"\"{Path.GetFileName(filePath)}\"";

                        imageContent.Headers.ContentDisposition = contentDisposition;
                        content.Add(imageContent);
                    }
                    else
                    {
                        Console.WriteLine($"File not found: {filePath}");
                    }
                }
                
                request.Content = content;
            
                var response = await client.SendAsync(request);

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    Console.WriteLine("Upload successful: " + responseContent);
                    return true;
                }
                else
                {
                    Console.WriteLine("Upload failed: " + response.StatusCode);
                    LoggingService.LogInfo("Result: " + response.StatusCode);

                    return false;
                }
            }
            finally
            {
                content?.Dispose();
            }
        }
    

        /// <summary>
        /// Asks the server to link already uploaded images to their documents. The JSON array holds
        /// one object per image, with DocumentId and file name. It returns true on success and
        /// false on an error status or an HttpRequestException.
        /// </summary>
        public async Task<bool> ProcessImages(JsonArray json)
        {
            try
            {
                SecureStorageService secureStorageService = new SecureStorageService();
            string host = await secureStorageService.Get(hostKey);
            string token = await secureStorageService.Get(tokenKey);
            
            var userName = await secureStorageService.Get(userNameKey);
            
            var endpoint = $"/api/PODImageProcess/";
            
             
            // Combine the base URI with the endpoint
            Uri baseUri = new Uri(host);
            Uri fullUri = new Uri(baseUri, endpoint);
            
            var client = _httpClientFactory.CreateClient();
            var request = new HttpRequestMessage(HttpMethod.Post, fullUri);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Add("userEmailAddress", userName);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            
            // Set on this client before its first request, which HttpClient requires. Server-side
            // processing may take up to four minutes instead of the default timeout.
            client.Timeout = TimeSpan.FromMinutes(4);
            
            // The array is sent exactly as PostPODPhotos built it, with entries such as
            // {"DocumentId":7,"ImagePath":"a.jpg"}.
            var jsonString = json.ToJsonString();
            var content = new StringContent(jsonString, Encoding.UTF8, "application/json");
            request.Content = content;

            var response = await client.SendAsync(request);
            
            if (response.IsSuccessStatusCode)
            {
                LoggingService.LogInfo("Image Processing Successful");
                return true;
            }
            else
            {
                var responseContent = await response.Content.ReadAsStringAsync();
                
                // A new empty Exception is passed only to satisfy LoggingService.LogError. The
                // useful detail is in the message text.
                LoggingService.LogError("Image Processing Failed: " + response.ReasonPhrase + " - " + responseContent, new Exception());
                ToastService.DisplaySnackMessage("Error Processing Images: " + response.ReasonPhrase + "\n" + responseContent, 1, 10);
            }

            return false;
            }
            catch (HttpRequestException e)
            {
                LoggingService.LogError("Image Processing Error" , e);
                ToastService.DisplaySnackMessage("Image Processing error: " + e.Message, 1, 3);
                
                return false;
            }
            
         
        }
        
        /// <summary>
        /// Uploads proof-of-delivery photos for every local order, then has the server link them,
        /// then deletes the local files. statusCallback, which may be null, receives progress text.
        /// The first failed upload or a failed processing step returns false at once.
        /// </summary>
        public async Task<bool> PostPODPhotos(Action<string> statusCallback)
        {
            var orderList = await _dbStorageService.GetOrders();
            
            // With no local orders there is nothing to upload, and this counts as success.
            if (orderList.Count == 0)  
               return true;
            
            var json = new JsonArray();
            
            foreach (var order in orderList)
            {
                // Get a list of All OrderPODImages for this Order that have a value, regardless of the 'state'
                var AllOrderPODImages = typeof(Model.Order)
                    .GetProperties()
                    .Where(p => p.Name.StartsWith("PhotoImagePath") && p.GetValue(order) != null)
                    .Select(p => p.GetValue(order)?.ToString())
                    .Where(path => !string.IsNullOrEmpty(path))
                    .ToList();
                
                // Orders without photos are skipped entirely. If no order has any, json stays
                // empty and the method returns true without calling ProcessImages.
                if (AllOrderPODImages != null && AllOrderPODImages.Count > 0)
                {
                    statusCallback?.Invoke($"Uploading {AllOrderPODImages.Count} image(s) for Order: {order.DocumentId}");
                    
                    foreach (var imagePath in AllOrderPODImages)
                    {
                        // Only the file name is sent, not the device path, matching the file names
                        // given to the uploaded parts.
                        json.Add(new JsonObject {
                            ["DocumentId"] = order.DocumentId,
                            ["ImagePath"] = Path.GetFileName(imagePath),
                        });
                    }
                    
                    // Images go up one order at a time, so a failure partway leaves earlier orders
                    // uploaded but not yet linked by ProcessImages.
                    var result = await UploadImageAsync(AllOrderPODImages, order.DocumentId);
                    
                    
                    if (result)
                    {
                        LoggingService.LogInfo($"{AllOrderPODImages.Count} Image(s) uploaded successfully for Order: {order.DocumentId}");
                    }
                    else
                    {
                        ToastService.DisplaySnackMessage($"Failed to upload images for Order: {order.DocumentId}. Please inform your supervisor", 1, 5);
                        LoggingService.LogInfo("Failed to upload images for Order: " + order.DocumentId);
                        // Returning here skips ProcessImages and the deletion loop, so every local
                        // file stays on the device for a later attempt.
                        return false;
                    }
                }
            }
            
            
            // Linking happens once for all orders, and only after every upload has succeeded.
            if (json.Count > 0)
            {
                statusCallback?.Invoke($"Linking images to invoices");
                
                // process images on the route runner api
                var result = await ProcessImages(json);

                // Local files are deleted only after the server confirms processing. A failed
                // processing step keeps them for a retry.
                if (result)
                {
                    LoggingService.LogInfo("Images Processed Successfully");
                    
                    LoggingService.LogInfo("Deleting Photos from Device");
                    
                    // remove images saved on device
                    foreach (var order in orderList)
                    {
                        // Repeats the same reflection query as the upload loop, so the files
                        // deleted are the same paths that were uploaded.
                        var AllOrderPODImages = typeof(Model.Order).GetProperties()
                            .Where(p => p.Name.StartsWith("PhotoImagePath") && p.GetValue(order) != null)
                            .Select(p => p.GetValue(order)?.ToString())
                            .Where(path => !string.IsNullOrEmpty(path))
                            .ToList();
                        
                        if (AllOrderPODImages != null && AllOrderPODImages.Count > 0)
                        {
                            foreach (var imagePath in AllOrderPODImages)
                            {
                                // A file already gone is logged and skipped instead of stopping
                                // the loop.
                                if (File.Exists(imagePath))
                                {
                                    File.Delete(imagePath);
                                    LoggingService.LogInfo("Deleted image: " + Path.GetFileName(imagePath));
                                }
                                else
                                {
                                    LoggingService.LogInfo("Error, image not found for deletion: " + Path.GetFileName(imagePath));
                                }
                            }
                        }
                    }
                }
                else
                {
                    LoggingService.LogInfo("Images Failed to Process");
                    return false;
                }
            }

            return true;
        }

        
        /// <summary>
        /// Parses the app's log file line by line as JSON entries, posts them, and deletes the file
        /// on success. Returns whether the server accepted the upload; false when the log file is
        /// missing or empty.
        /// </summary>
        public async Task<bool> SyncLoggerLogsAsync()
        {
            // Log file path
            string logFilePath = Path.Combine(FileSystem.AppDataDirectory, "logs", "logfile.txt");
            
            // When the log file does not exist, nothing is sent and the method returns false.
            if (File.Exists(logFilePath))
            {
                // Read the log file asynchronously
                var logContent = await File.ReadAllTextAsync(logFilePath);

                // Deserialize log data from JSON file
                var logEntries = new List<Model.LogEntry>();
                
                // The file is read a second time, line by line. Each line must hold one complete
                // JSON entry, so a multi-line JSON document would not parse.
                foreach (var line in await File.ReadAllLinesAsync(logFilePath))
                {
                    try
                    {
                        // Lines that Newtonsoft cannot parse throw JsonException and are dropped,
                        // and the rest of the file is still sent.
                        var entry = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.LogEntry>(line);
                        if (entry != null)
                            logEntries.Add(entry);
                    }
                    catch (Newtonsoft.Json.JsonException)
                    {
                        // Skip the invalid line
                        continue;
                    }
                    catch (Exception ex)
                    {
                        // Any other exception aborts the whole sync with an alert on the current
                        // Shell page, and the file is kept.
                        await Shell.Current.DisplayAlert("Error", ex.Message, "OK");
                        return false;
                    }
                }
                
                // Serialize log data to JSON format
                string jsonPayload = Newtonsoft.Json.JsonConvert.SerializeObject(logEntries, Newtonsoft.Json.Formatting.Indented);

                // Check if there are any logs to sync
                if (string.IsNullOrEmpty(logContent))
                {
                    ToastService.DisplaySnackMessage("No logs to sync", 1, 3);
                    return false;
                }

                // Initialize SecureStorageService
                SecureStorageService secureStorageService = new SecureStorageService();
                
                // Retrieve host, token, and other secure storage values
                string host = await secureStorageService.Get(hostKey);
                string token = await secureStorageService.Get(tokenKey);
                var userName = await secureStorageService.Get(userNameKey);

                
                // Construct the endpoint URL
                var endpoint = $"/api/LoggerOutput/";
                
                // Build the full URI for the request
                Uri baseUri = new Uri(host);
                Uri fullUri = new Uri(baseUri, endpoint);

                // Create an HttpClient instance from the HttpClientFactory
                HttpClient client = _httpClientFactory.CreateClient();
                
                
                // Create the request message
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, fullUri)
                {
                    Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json")
                };

                // Set the necessary headers
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // The log upload carries the user's email header like the other user-scoped
                // requests. No Accept header is set.
                request.Headers.Add("userEmailAddress", userName);  // Add userEmailAddress header
                
                // Send the request and await the response
                HttpResponseMessage response = await client.SendAsync(request);

                // Handle the response
                if (response.IsSuccessStatusCode)
                {
                    // Clear the log file after successful sync
                    File.Delete(logFilePath);
                }
                else
                {
                    ToastService.DisplaySnackMessage("Error Syncing Logger Info - Please inform your supervisor", 1, 3);
                }

                // Returns the server's verdict. The snack message above is the only other sign of
                // a failed upload.
                return response.IsSuccessStatusCode;
            }
            else
            {
                return false;
            }

        }
    }
}
