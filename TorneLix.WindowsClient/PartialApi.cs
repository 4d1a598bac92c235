/*
 * Declares the connection phases and the transport and engine contracts the client works against,
 * along with empty request, response and config types and an embedded public key.
 */
namespace TorneLix.WindowsClient {
    internal enum ConnectionPhase {
        Disconnected, WaitingForNetwork, Authorizing, Starting,
        Verifying, Connected, Recovering, Stopping, Failed
    }

    internal sealed class ApiRequest {}
    internal sealed class ApiResponse {}
    internal sealed class EngineConfig {}

    internal interface IApiTransport {
        ApiResponse Send(ApiRequest request);
        void AbortAll();
    }

    /// <summary>
    /// Start receives a runtime folder, a config and a mayConnect callback the engine can query.
    /// CurrentLatencyMs is nullable, so callers must handle an absent value.
    /// </summary>
    internal interface IConnectionEngine : System.IDisposable {
        bool Running { get; }
        System.Nullable<int> CurrentLatencyMs { get; }
        void Start(string runtimeRoot, EngineConfig config,
                   System.Func<bool> mayConnect);
        void Stop();
        void RefreshLatency();
        void RefreshRules();
        string Diagnostics(string cause);
    }

    /// <summary>
    /// RSA public key in RSAKeyValue XML form, holding only a modulus and an exponent and no
    /// private parameters.
    /// </summary>
    internal static class UpdateKey {
        internal const string Xml =
            "<RSAKeyValue><Modulus>u79NzpjnKUonGGiseB3LrLcB2GIOXtTuafVmLExRezW9YuY2m6/Lm6GpDv2h0Y1FriW/pX0mStSBAb5LaMaHhC7XJ36iy5eo3DWchZfIG/zeshNXVpxkRa4Mb9szzobz1R08Xpgwh0Ip1QVkwpcblqz+gJ1q+1XBYIgjtmk4zdNG0vMBxmRKRwayJm93xNENUKJYjezyci6PiAVeBfh+k/7Z9TC755R1mMB563b8aKT9Yzacx984omvpLGLPjWFVFthS3FGInE5WGGb79SIlyoyFHRdvlKzhFAn2LMOE273F8L6XNGsyXeALr4IOd13CgxSwGthBIQkspN5g6PIhP8cXTVYzwaFAD3dc3uSVQO8dDBjWV0iRUHSZoSp48dmj8TaInQaOTxouM6dQZ9BkTtsYy9moIxX/UIMJ/UrAzQmMt6wTc8thUIYijjWGlIocLnuTSzLik0g0GPh+fx7LMMSeaJ45OUmUrwEjQZzb2TqaLG3lsJS307iD30d3kvel</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
