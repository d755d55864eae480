/*
 * Sort enums stored as names in JSON; ImageSortOrder starts at 1, so its default value 0 matches
 * no member.
 */
using System.Text.Json.Serialization;

namespace Ember.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SortDirection
{
    Ascending = 0,
    Descending = 1
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ImageSortOrder
{
    Date = 1,
    Alphabetical,
    Random,
    Folder,
    Archive
}
