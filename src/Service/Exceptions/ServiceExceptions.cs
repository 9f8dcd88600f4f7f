/*
 * Catching ProviderNotSupportedException also catches the onboarding subclass.
 */
namespace Shared.Service.Exceptions;

public class ProviderNotSupportedException(string message) : Exception(message);

public class OnboardingProviderNotSupportedException(string message) : ProviderNotSupportedException(message);
