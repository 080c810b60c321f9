using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Radar.Application.Comments;
using Radar.Application.Configuration;
using Radar.Application.Observability;
using Radar.Application.Reviews;
using Radar.Domain.Comments;
using Radar.Domain.Reviews;
using System.Text.Json;

namespace Radar.App.Components.Pages;

[Route("/reviews/{ReviewRunId}")]
public partial class ReviewPreview : ComponentBase
{
    private ReviewPreviewModel? _preview;
    private CommentPostingCapability? _postingCapability;
    private CommentPostingPlan? _pendingPostingPlan;
    private string? _actionMessage;
    private string? _copyFeedbackKey;
    private int _copyFeedbackVersion;
    private bool _postingBusy;
    private bool _confirmExternalMutation;
    private bool _confirmFinalPost;
    private bool _confirmRepost;
}
