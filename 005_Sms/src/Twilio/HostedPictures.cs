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
