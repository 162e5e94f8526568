// Stand-in for the plugin loader's compatibility extensions of the game's panel builder.
using System;
using System.Collections.Generic;
using UI.Builder;
using UnityEngine;

namespace Railloader.Compatibility
{
    public static class UIPanelBuilderCompat
    {
        public static RectTransform AddToggleCompat(this UIPanelBuilder builder, Func<bool> isOn, Action<bool> setter) =>
            builder.AddToggle(isOn, setter);

        public static void AddListDetailCompat<T>(this UIPanelBuilder builder, IEnumerable<UIPanelBuilder.ListItem<T>> items, UIState<string> selectedItem, Action<UIPanelBuilder, T?> buildDetail) =>
            builder.AddListDetail(items, selectedItem, buildDetail);
    }
}
