/*
 * Holds one editable property definition: a fresh hex GUID id, a kind and label with defaults, a
 * visibility flag, and a list of layer ids.
 */
using System;
using System.Collections.Generic;

namespace Rentator.App.ViewModels;

public sealed class GroupEasyEditPropertyDefinition
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Kind { get; set; } = "Text";
    public string Label { get; set; } = "Property";
    public bool IsVisible { get; set; } = true;
    public List<string> LayerIds { get; set; } = new();
}
