using System.Diagnostics;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Microsoft.Extensions.DependencyInjection;

namespace DalveTro;

/// <summary>
/// Sets up the program's S3 access. rclone runs with an empty config, so its "gfevents" remote is
/// defined here through environment variables; the keys come from the usual AWS variables.
/// </summary>
public static class AwsBootstrapper
{
    public static void ApplyEnvironmentVariables(ProcessStartInfo startInfo)
    {
        var environment = startInfo.Environment;
        environment["RCLONE_CONFIG_GFEVENTS_TYPE"] = "s3";
        environment["RCLONE_CONFIG_GFEVENTS_ENV_AUTH"] = "true";
        environment["RCLONE_CONFIG_GFEVENTS_REGION"] = Global.AwsRegion;

        if (string.IsNullOrWhiteSpace(Global.S3ServiceUrl))
        {
            environment["RCLONE_CONFIG_GFEVENTS_PROVIDER"] = "AWS";
            return;
        }

        environment["RCLONE_CONFIG_GFEVENTS_PROVIDER"] = "Other";
        environment["RCLONE_CONFIG_GFEVENTS_ENDPOINT"] = Global.S3ServiceUrl;
        environment["RCLONE_CONFIG_GFEVENTS_FORCE_PATH_STYLE"] = "true";
    }

    /// <summary>Registers the S3 client (keys from the usual AWS variables) and <see cref="S3Helper"/>.</summary>
    public static void RegisterAwsClients(IServiceCollection services)
    {
        services.AddSingleton<IAmazonS3>(_ =>
        {
            var config = new AmazonS3Config { RegionEndpoint = RegionEndpoint.GetBySystemName(Global.AwsRegion) };
            if (!string.IsNullOrWhiteSpace(Global.S3ServiceUrl))
            {
                config.ServiceURL = Global.S3ServiceUrl;
                config.ForcePathStyle = true;
                config.AuthenticationRegion = Global.AwsRegion;
            }

            return new AmazonS3Client(config);
        });
        services.AddSingleton<S3Helper>();
    }
}
