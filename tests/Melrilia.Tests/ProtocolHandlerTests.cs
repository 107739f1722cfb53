/*
 * Feeds link strings to ProtocolHandler.Parse and compares each result with an expected action, or
 * with null for a link that must be rejected. The expected actions are built separately, so these
 * asserts pass only if actions compare by value.
 */
using Melrilia.Core.Services;

namespace Melrilia.Tests;

public class ProtocolHandlerTests
{
    /// <summary>
    /// Query values are decoded: %2B becomes +, + becomes a space and %0A a newline. Absent title
    /// and notes come back null, a sceneCount of 0 is accepted, and a non-numeric sceneCount
    /// rejects the whole link.
    /// </summary>
    public static TheoryData<string, DeepLinkAction?> Links => new()
    {
        { "melrilia://auth?token=abc%2B1", new DeepLinkAction.Auth("abc+1") },
        { "melrilia://addclip?storyId=s%201&sceneCount=3&title=My+story&notes=Line%0Atwo",
            new DeepLinkAction.AddClip("s 1", 3, "My story", "Line\ntwo") },
        { "melrilia://addclip?storyId=s1&sceneCount=0", new DeepLinkAction.AddClip("s1", 0, null, null) },
        { "melrilia://replaceclip?storyId=s1&clipId=c2&title=T", new DeepLinkAction.ReplaceClip("s1", "c2", "T") },
        { "melrilia://open", new DeepLinkAction.Open() },
        { "melrilia://addclip?storyId=s1&sceneCount=many", null },
        { "melrilia://addclip?sceneCount=2", null },
        { "melrilia://replaceclip?storyId=s1", null },
        { "melrilia://auth", null },
        { "melrilia://elsewhere?token=x", null },
        { "https://auth?token=x", null },
        { "not a link", null },
    };

    [Theory]
    [MemberData(nameof(Links))]
    public void ParseReadsEachLinkKindAndRejectsJunk(string url, DeepLinkAction? expected)
    {
        Assert.Equal(expected, ProtocolHandler.Parse(url));
    }
}
