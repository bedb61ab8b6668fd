/*
 * Turns an OTP initialization response into the seed object that matches its Type string, and logs
 * which kind arrived. Each factory copies only the fields its kind uses. Any other Type, including
 * null, falls to the discard case and yields a NoSeed that carries only the input type.
 */
using System;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Controller;

internal static class OtpSeedContractExtension
{
    internal static IOtpSeed ToSeed(this OtpInitializationResponseContract otpInitializationResponseContract)
    {
        // Matching is exact and case-sensitive. For example, "push" is not "Push", so it would
        // produce a NoSeed.
        return otpInitializationResponseContract.Type switch
        {
            "Secret" => CreateSecretOtpSeed(otpInitializationResponseContract),
            "RadiusChallenge" => CreateRadiusOtpSeed(otpInitializationResponseContract),
            "Push" => CreatePushOtpSeed(otpInitializationResponseContract),
            "Fido2" => CreateFIDO2OtpSeed(otpInitializationResponseContract),
            _ => CreateNoOtpSeed(otpInitializationResponseContract),
        };
    }

    private static SecretOtp CreateSecretOtpSeed(OtpInitializationResponseContract otpInitializationResponseContract)
    {
        Log.Info("New OTP Secret is received.");

        // The null-forgiving operator only suppresses the compiler warning; a null Secret is
        // passed on unchecked.
        return new SecretOtp(otpInitializationResponseContract.Secret!, otpInitializationResponseContract.Barcode,
            otpInitializationResponseContract.OtpAuthUrl, otpInitializationResponseContract.InputType);
    }

    private static RadiusChallenge CreateRadiusOtpSeed(OtpInitializationResponseContract otpInitializationResponseContract)
    {
        Log.Info($"Radius Challenge received. Message: {otpInitializationResponseContract.ResponseMessage}");

        // ResponseMessage and State are asserted non-null without a runtime check. Timeout and
        // InputType are passed through as they are.
        return new RadiusChallenge(otpInitializationResponseContract.ResponseMessage!,
            otpInitializationResponseContract.State!, otpInitializationResponseContract.Timeout,
            otpInitializationResponseContract.InputType);
    }

    private static PushOtp CreatePushOtpSeed(OtpInitializationResponseContract otpInitializationResponseContract)
    {
        Log.Info("Push OTP received.");

        // Only SendPassword and Timeout are used; the input type is not passed to PushOtp.
        return new PushOtp(otpInitializationResponseContract.SendPassword, otpInitializationResponseContract.Timeout);
    }

    private static FIDO2Otp CreateFIDO2OtpSeed(OtpInitializationResponseContract otpInitializationResponseContract)
    {
        Log.Info($"FIDO2 OTP received.");

        // Challenge is asserted non-null. IsRegistrationFlow is forwarded so the seed can tell
        // registration apart from sign-in.
        return new FIDO2Otp(otpInitializationResponseContract.Challenge!, otpInitializationResponseContract.IsRegistrationFlow);
    }

    private static NoSeed CreateNoOtpSeed(OtpInitializationResponseContract otpInitializationResponseContract)
    {
        Log.Info($"OTP seed is already initialized for this user.");

        return new NoSeed(otpInitializationResponseContract.InputType);
    }
}
