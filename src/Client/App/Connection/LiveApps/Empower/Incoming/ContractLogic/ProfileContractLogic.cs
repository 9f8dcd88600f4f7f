/*
 * Handles the profile contracts: selecting, removing and adding stored profiles, aborting profile
 * selection and checking an enrollment URL. Profiles are matched on ExtractedId, the same id that
 * ProfileView sends to the UI. A failed lookup or URL check is reported through Contract.Error,
 * not thrown.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Url;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Selects a stored profile by its id.
/// </summary>
public class SetProfileContractLogic(SetProfileContract contract) : ContractLogicBase<SetProfileContract>(contract)
{
    public override void Execute(StatusProvider statusProvider)
    {
        // All is true on an empty list, so with no stored profiles every id fails. With ids "a"
        // and "b" and contract "c", the error is "No profile 'c'".
        if (statusProvider.SetupLogic.ListProfiles().All(p => p.ExtractedId != Contract.Profile))
        {
            Contract.Error = $"No profile '{Contract.Profile}'";
            return;
        }
        statusProvider.SwitchProfile(Contract.Profile);
    }
}

/// <summary>
/// Removes a stored profile.
/// </summary>
public class RemoveProfileContractLogic(SetProfileContract contract) : ContractLogicBase<SetProfileContract>(contract)
{
    public override void Execute(StatusProvider statusProvider)
    {
        var profile = statusProvider.SetupLogic.ListProfiles().FirstOrDefault(p => p.ExtractedId == Contract.Profile);
        if (profile == null)
        {
            Contract.Error = $"No profile '{Contract.Profile}'";
            return;
        }
        statusProvider.SetupLogic.RemoveProfileAsync(profile);
    }
}

public class AbortProfileSelectionContractLogic(EmptyContract contract) : ContractLogicBase<EmptyContract>(contract)
{
    public override void Execute(StatusProvider statusProvider) => statusProvider.AbortProfileSelection();
}

/// <summary>
/// Adds the profile of an enrollment URL and selects it; answers once the setup has stored it.
/// </summary>
public class SetMimeUrlContractLogic(UrlContract contract) : ContractLogicBase<UrlContract>(contract)
{
    public override void Execute(StatusProvider statusProvider)
    {
        var profile = statusProvider.SetupLogic.CreateNewProfileAsync(Contract.Url).GetResult();
        // Written back so the reply tells the UI which id the new profile got.
        Contract.Profile = profile.ExtractedId;
        if (Contract.AutoLogin)
        {
            // The flag is only set here and never cleared, so an earlier true stays when AutoLogin
            // is false.
            statusProvider.ShouldAutoLogin = true;
        }
    }
}

/// <summary>
/// Checks an enrollment URL without adding anything.
/// </summary>
public class ValidateUrlContractLogic(UrlContract contract) : ContractLogicBase<UrlContract>(contract)
{
    public override void Execute(StatusProvider statusProvider)
    {
        try
        {
            // The parsed result is discarded. Only UrlException becomes a message; any other
            // exception goes on to the caller, and on success Error stays unset.
            UrlFormatter.ValidateControllerUrl(Contract.Url, statusProvider.ProfilesControlledByAdminCollectives, out _);
        }
        catch (UrlException e)
        {
            Contract.Error = e.UserFriendlyError;
        }
    }
}
