using Microsoft.AspNetCore.Mvc;
using Brateria.Enterprise.Portal.Services.SelectionList;

namespace Brateria.Enterprise.Portal.Controllers;

/// <summary>
/// /selectionlists/pages/{token}/{page}: the page images of a claimed selection-list document, at the address that
/// SelectionListDocumentService.PageAsync hands the viewer. The claim is checked again for every page.
/// </summary>
[Route("selectionlists/pages")]
public class SelectionListPageController : Controller
{
    private readonly SelectionListDocumentService _documents;

    public SelectionListPageController(SelectionListDocumentService documents)
    {
        _documents = documents;
    }

    [HttpGet("{token:guid}/{page:int}")]
    public async Task<IActionResult> Page(Guid token, int page, CancellationToken cancellationToken)
    {
        var (stream, contentType) = await _documents.OpenPageAsync(User, token, page, cancellationToken);
        return File(stream, contentType);
    }
}
