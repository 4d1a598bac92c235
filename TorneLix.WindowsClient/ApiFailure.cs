using System;

namespace TorneLix.WindowsClient {
/// <summary>
/// Thrown by the client's API calls; Code is the server's error code, such as "invalid_login".
/// </summary>
sealed class ApiFailure : Exception {
 internal readonly string Code;
 internal ApiFailure(string code,string message):base(message){Code=code;}
}
}
