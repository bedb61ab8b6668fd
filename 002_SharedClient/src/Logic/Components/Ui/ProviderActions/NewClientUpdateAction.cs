/*
 * User action for an available client update, with a fixed id and the type clientNewUpdate.
 * UpdateClientHandler keeps one instance, changes its flags, and then requests input again.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class NewClientUpdateAction : UserAction
{
    private const string FixedId = "new-client-update";

    public NewClientUpdateAction()
        : base(FixedId, null, null, null, false)
    {
    }

    public string UpdateLink { get; set; }
    
    public bool IsDownloading { get; set; }
    
    public bool IsInformed { get; set; }
    
    public bool IsUpgradableGnomeSoftware { get; set; }

    public override string Type => "clientNewUpdate";
}
