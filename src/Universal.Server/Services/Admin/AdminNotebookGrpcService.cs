/*
 * Exposes notebook administration over gRPC. Each call is forwarded to the notebook administration
 * service with the caller's identity from the HTTP request and the call's cancellation token. Some
 * calls pass the whole request and others only its Id or Name. Calls whose backing method returns
 * nothing reply with an empty acknowledgement after that method completes.
 */
using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using NotebookAdministration = global::Universal.Server.Services.Notebooks.NotebookAdministration;

namespace Universal.Server.Services.Admin;

/// <summary>Administrative notebook adapter. Browser IPyWidgets remain a separate same-origin boundary.</summary>
internal sealed class AdminNotebookGrpcService(NotebookAdministration notebooks) :
    NotebookService.NotebookServiceBase
{
    /// <summary>
    /// The request is not forwarded, so the options depend only on the user.
    /// </summary>
    public override Task<NotebookOptions> GetOptions(
        NotebookRequest request,
        ServerCallContext context) =>
        notebooks.GetOptionsAsync(context.GetHttpContext().User, context.CancellationToken);

    public override Task<NotebookList> ListNotebooks(NotebookRequest request, ServerCallContext context) =>
        notebooks.ListAsync(context.GetHttpContext().User, request, context.CancellationToken);

    /// <summary>
    /// Only the Id is passed, so any other request fields are ignored here.
    /// </summary>
    public override Task<NotebookDefinition> GetNotebook(NotebookRequest request, ServerCallContext context) =>
        notebooks.GetAsync(context.GetHttpContext().User, request.Id, context.CancellationToken);

    public override Task<NotebookDefinition> SaveNotebook(
        SaveNotebookRequest request,
        ServerCallContext context) =>
        notebooks.SaveAsync(context.GetHttpContext().User, request, context.CancellationToken);

    public override async Task<NotebookAcknowledgement> DeleteNotebook(
        NotebookRequest request,
        ServerCallContext context)
    {
        await notebooks.DeleteAsync(context.GetHttpContext().User, request, context.CancellationToken);
        return new NotebookAcknowledgement();
    }

    /// <summary>
    /// Name takes priority: a non-blank Name looks the document up by name, and only a null, empty
    /// or whitespace Name falls back to the Id.
    /// </summary>
    public override Task<NotebookDocument> GetDocument(
        NotebookRequest request,
        ServerCallContext context) =>
        string.IsNullOrWhiteSpace(request.Name)
            ? notebooks.GetDocumentAsync(context.GetHttpContext().User, request.Id, context.CancellationToken)
            : notebooks.GetDocumentByNameAsync(context.GetHttpContext().User, request.Name, context.CancellationToken);

    public override Task<NotebookDocument> Preview(
        NotebookPreviewRequest request,
        ServerCallContext context) =>
        notebooks.PreviewAsync(context.GetHttpContext().User, request, context.CancellationToken);

    public override Task<NotebookOutput> Execute(
        NotebookRequest request,
        ServerCallContext context) =>
        notebooks.ExecuteAsync(context.GetHttpContext().User, request, context.CancellationToken);

    public override Task<JobRunOptions> GetRunOptions(
        NotebookRequest request,
        ServerCallContext context) =>
        notebooks.GetRunOptionsAsync(context.GetHttpContext().User, request, context.CancellationToken);

    public override async Task<NotebookAcknowledgement> ResetSession(
        NotebookRequest request,
        ServerCallContext context)
    {
        // Only the Id is forwarded. The acknowledgement is returned after the reset finishes, so a
        // failed reset surfaces as an error.
        await notebooks.ResetAsync(context.GetHttpContext().User, request.Id, context.CancellationToken);
        return new NotebookAcknowledgement();
    }
}
