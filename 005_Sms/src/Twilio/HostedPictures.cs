using System;
using System.Collections.Generic;

namespace Sms.Twilio;

// One picture on a Twilio service asset: the asset, its version, its path and when it was added.
public sealed record HostedPicture(
   string AssetSid,
   string VersionSid,
   string Path,
   DateTimeOffset Added);

// What is on Twilio: the service the assets sit on, the environment, the domain the files are
// served under and the pictures.
public sealed record MediaPlace(
   string ServiceSid,
   string EnvironmentSid,
   string Domain,
   List<HostedPicture> Pictures);

/// <summary>
/// Pictures put where Twilio can fetch them for an MMS: the assets of a Serverless service of the account's
/// own, made the first time and kept in <see cref="MediaPlace"/>. Each send uploads its pictures as public
/// assets, builds and deploys them with the pictures of the last week, and removes the older ones.
/// </summary>
public static class HostedPictures
{
    /// <summary>How long a picture stays published: long enough for Twilio to fetch it, and to retry.</summary>
    private static readonly TimeSpan Kept = TimeSpan.FromDays(7);

    /// <summary>Publishes <paramref name="pictures"/>; their addresses, and the place as it now stands.</summary>
    public static async Task<(IReadOnlyList<Uri> Urls, MediaPlace Place)> PublishAsync(TwilioClient client, MediaPlace? place,
        IReadOnlyList<Attachment> pictures, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        Task<string> Post(Uri address, HttpContent content, string field = "sid") => FieldAsync(client, HttpMethod.Post, address, content, field, cancellationToken);
        Uri Serverless(string path) => new(client.Serverless, path);

        if (place is null)
        {
            progress?.Report("setting up a place for pictures at Twilio");
            var service = await Post(Serverless("v1/Services"), Form(("UniqueName", "welradex-sms-" + Guid.NewGuid().ToString("N")[..12]), ("FriendlyName", "Welradex SMS pictures")));
            var environment = await FieldsAsync(client, HttpMethod.Post, Serverless($"v1/Services/{service}/Environments"),
                Form(("UniqueName", "pictures"), ("DomainSuffix", "pictures")), cancellationToken);
            place = new MediaPlace(service, environment["sid"], environment["domain_name"], []);
        }

        var now = DateTimeOffset.UtcNow;
        var kept = new List<HostedPicture>();
        foreach (var old in place.Pictures)
        {
            if (now - old.Added < Kept) kept.Add(old);
            else await FieldAsync(client, HttpMethod.Delete, Serverless($"v1/Services/{place.ServiceSid}/Assets/{old.AssetSid}"), null, null, cancellationToken);
        }

        var added = new List<HostedPicture>();
        foreach (var picture in pictures)
        {
            progress?.Report("uploading " + picture.Name);
            var asset = await Post(Serverless($"v1/Services/{place.ServiceSid}/Assets"), Form(("FriendlyName", picture.Name)));
            var path = "/" + Guid.NewGuid().ToString("N") + Messages.MediaCache.Extension(picture.ContentType);
            var upload = new MultipartFormDataContent
            {
                { new StringContent(path), "Path" },
                { new StringContent("public"), "Visibility" },
            };
            var content = new ByteArrayContent(picture.Data);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(picture.ContentType);
            upload.Add(content, "Content", picture.Name);
            var version = await Post(new Uri(client.Upload, $"v1/Services/{place.ServiceSid}/Assets/{asset}/Versions"), upload);
            added.Add(new HostedPicture(asset, version, path, now));
        }
        kept.AddRange(added);

        progress?.Report("publishing the pictures");
        var build = await Post(Serverless($"v1/Services/{place.ServiceSid}/Builds"),
            new FormUrlEncodedContent(kept.Select(p => new KeyValuePair<string, string>("AssetVersions", p.VersionSid))));
        for (var tries = 0; ; tries++)
        {
            var status = await FieldAsync(client, HttpMethod.Get, Serverless($"v1/Services/{place.ServiceSid}/Builds/{build}/Status"), null, "status", cancellationToken);
            if (status == "completed") break;
            if (status == "failed" || tries >= 120)
                throw new TwilioException(0, null, "Twilio did not publish the pictures" + (status == "failed" ? "." : " in time."));
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
        }
        await Post(Serverless($"v1/Services/{place.ServiceSid}/Environments/{place.EnvironmentSid}/Deployments"), Form(("BuildSid", build)));

        place = place with { Pictures = kept };
        // The pictures are fetched from the service's own domain, over the scheme the API is reached by.
        return ([.. added.Select(p => new Uri($"{client.Serverless.Scheme}://{place.Domain}{p.Path}"))], place);
    }

    private static FormUrlEncodedContent Form(params (string Name, string Value)[] fields) =>
        new(fields.Select(f => new KeyValuePair<string, string>(f.Name, f.Value)));

    private static async Task<string> FieldAsync(TwilioClient client, HttpMethod method, Uri address, HttpContent? content, string? field, CancellationToken cancellationToken)
    {
        using var answer = await client.RequestAsync(method, address, content, cancellationToken).ConfigureAwait(false);
        return field is null || answer is null || !answer.RootElement.TryGetProperty(field, out var value) ? "" : value.GetString() ?? "";
    }

    private static async Task<Dictionary<string, string>> FieldsAsync(TwilioClient client, HttpMethod method, Uri address, HttpContent content, CancellationToken cancellationToken)
    {
        using var answer = await client.RequestAsync(method, address, content, cancellationToken).ConfigureAwait(false);
        return answer!.RootElement.EnumerateObject().Where(p => p.Value.ValueKind == System.Text.Json.JsonValueKind.String)
            .ToDictionary(p => p.Name, p => p.Value.GetString()!);
    }
}
