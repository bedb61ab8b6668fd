/*
 * Defines the "set" verb. SetOptions adds credential and certificate authentication settings on
 * top of the shared log level and profile. SetPlapOptions offers only the shared settings. Each
 * string property stays null when its flag is not given.
 */
using System.Collections.Generic;
using System.Linq;
using CommandLine;
using CommandLine.Text;

namespace Stratus.WindowsClient.Configurator.Options
{
    [Verb("set", HelpText = "Set configuration options for service.")]
    public class SetOptions : SharedSetOptions
    {
        [Option('u', "username", Required = false, Default = null, HelpText = "Set username to use when signing in to identity provider using credentials.")]
        public string Username { get; set; }

        [Option('p', "password", Required = false, Default = null, HelpText = "Set password to use when signing in to identity provider using credentials.")]
        public string Password { get; set; }

        /// <summary>
        /// Together with AuthenticationCertificatePassword, this names a p12/pfx file and its
        /// password for certificate authentication; the help example sets both.
        /// </summary>
        [Option('a', "authenticationcertificatepath", Required = false, Default = null,
            HelpText = "Set the absolute path to the certificate p12/pfx file to be used in certificate authentication.")]
        public string AuthenticationCertificatePath { get; set; }

        [Option('b', "authenticationcertificatepassword", Required = false, Default = null,
            HelpText = "Set the password for the certificate p12/pfx file to be used in certificate authentication.")]
        public string AuthenticationCertificatePassword { get; set; }

        /// <summary>
        /// According to the help text, this store name takes precedence over the p12/pfx file, and
        /// entering any value lists the certificates that are available.
        /// </summary>
        [Option('m', "localcomputercertificatename", Required = false, Default = null,
            HelpText = "Set the simple subject name of the certificate in the Local Computer certificate store to be used in certificate authentication. " +
                       "Enter any value to get the list of available certificates. Overrides the p12/pfx file.")]
        public string LocalComputerCertificateName { get; set; }

        /// <summary>
        /// Hides SharedSetOptions.Examples with new and extends it, so help shows four examples in
        /// this order: log level, profile, username with password, and certificate path with
        /// password.
        /// </summary>
        [Usage]
        public static new IEnumerable<Example> Examples
        {
            get
            {
                return new List<Example>(SharedSetOptions.Examples)
                {
                    new Example("Set credentials used for service to connect to Evsatix SDP", new SetOptions
                    {
                        Username = "bob",
                        Password = "pass"
                    }),
                    new Example("Set authentication certificate and password to connect to Evsatix SDP", new SetOptions
                    {
                        AuthenticationCertificatePath = @"C:\certs\cert.p12",
                        AuthenticationCertificatePassword = "pass"
                    })
                }.AsEnumerable<Example>();
            }
        }

    }

    /// <summary>
    /// Shares the verb name with SetOptions but adds nothing. Only log level, profile, configurator
    /// log level and JSON can be set through it.
    /// </summary>
    [Verb("set", HelpText = "Set configuration options for service.")]
    public class SetPlapOptions : SharedSetOptions
    {
    }
}
