/*
 * Gives the status of a slide transition plan and the reasons one is refused, with every value
 * pinned explicitly.
 */
using System.Text.Json;
using MdExplorer.Features.Yaml.Models;

namespace MdExplorer.Features.Slides;

public enum SlideTransitionPlanStatus
{
    DocumentChanged = 0,
    NoChange = 1,
    Refused = 2,
    Ready = 3
}

public enum SlideTransitionRefusal
{
    UnknownTransition = 0,
    NotADeck = 1,
    NotASlide = 2,
    UnsupportedLayout = 3,
    ChangesOtherContent = 4
}
