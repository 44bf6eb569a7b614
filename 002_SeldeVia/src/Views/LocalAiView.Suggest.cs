namespace SeldeVia.Views;

// SKELETON (baseline only): the localai helper replaces this file.
public sealed partial class LocalAiView
{
    private Task SuggestAsync() => throw new NotImplementedException();
}
