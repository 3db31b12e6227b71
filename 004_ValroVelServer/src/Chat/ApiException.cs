namespace ValroVel.Server.Chat;

// A request that cannot be served, with the error code the client gets back. Handlers throw this from wherever
// they notice a problem; the connection loop turns it into an error reply.
internal sealed class ApiException : Exception
{
    public ApiException(string code, string message) : base(message)
    {
        Code = code;
    }

    public string Code { get; }

    // The HTTP status the same error travels under on the web client's APIs.
    public int HttpStatus => Code switch
    {
        "unauthorized" => 401,
        "forbidden" or "not_licensed" or "seat_limit" => 403,
        "not_found" => 404,
        "conflict" or "license_refused" => 409,
        "too_large" => 413,
        "rate_limited" => 429,
        "unavailable" => 503,
        _ => 400,
    };

    /// <summary>
    /// HttpStatus matches these code strings exactly. Codes it does not list, such as bad_request
    /// and invalid_phone, travel as 400.
    /// </summary>
    public static ApiException BadRequest(string message) => new("bad_request", message);
    public static ApiException NotFound(string message) => new("not_found", message);
    public static ApiException Forbidden(string message) => new("forbidden", message);
    public static ApiException Conflict(string message) => new("conflict", message);
    public static ApiException Unauthorized(string message) => new("unauthorized", message);
    public static ApiException RateLimited(string message) => new("rate_limited", message);
    public static ApiException Unavailable(string message) => new("unavailable", message);
    public static ApiException InvalidPhone(string message = "That phone number does not look right.") => new("invalid_phone", message);
    public static ApiException SeatLimit(string message) => new("seat_limit", message);
    public static ApiException NotLicensed(string message) => new("not_licensed", message);
}
