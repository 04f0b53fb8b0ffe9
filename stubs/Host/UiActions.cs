// Stand-in for the player at the game's UI: keys, typing, clipboard, clicks, the wheel and a dump of the visible texts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Host;

public static class UiActions
{
    private static readonly Key[] Modifiers = { Key.LeftShift, Key.RightShift, Key.LeftCtrl, Key.RightCtrl, Key.LeftCommand, Key.RightCommand };
    private const string Plain = ".,/;-='[]\\`", Shifted = "><?:_+\"{}|~";
    private static readonly Key[] Punctuation = { Key.Period, Key.Comma, Key.Slash, Key.Semicolon, Key.Minus, Key.Equals, Key.Quote, Key.LeftBracket, Key.RightBracket, Key.Backslash, Key.Backquote };

    // One entry a frame: the keys pressed in it; modifiers among them are also held for that frame.
    private static readonly Queue<Key[]> Steps = new Queue<Key[]>();
    private static readonly List<Key> Held = new List<Key>();

    /// <summary>True while queued keys still wait for their frame.</summary>
    public static bool Busy => Steps.Count > 0;

    /// <summary>Called before each frame: releases the last frame's modifiers and presses the next queued keys.</summary>
    public static void BeforeFrame()
    {
        foreach (Key k in Held) Keyboard.current.Hold(k, false);
        Held.Clear();
        if (Steps.Count == 0) return;
        Key[] keys = Steps.Dequeue();
        foreach (Key k in keys.Where(Modifiers.Contains)) { Keyboard.current.Hold(k, true); Held.Add(k); }
        Keyboard.current.Press(keys);
    }

    public static bool TryRun(string line, Action<string> print)
    {
        int space = line.IndexOf(' ');
        string verb = space < 0 ? line : line.Substring(0, space);
        string rest = space < 0 ? "" : line.Substring(space + 1);
        string[] args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (verb)
        {
            case "key":
                var keys = new List<Key>();
                foreach (string name in args)
                {
                    if (!Enum.TryParse(name, true, out Key k) || k == Key.None) { print("unknown key: " + name); return true; }
                    keys.Add(k);
                }
                if (keys.Count > 0) Steps.Enqueue(keys.ToArray());
                return true;
            case "type":
                foreach (char c in rest)
                {
                    Key[] step = KeysFor(c);
                    if (step == null) print("cannot type: " + c);
                    else Steps.Enqueue(step);
                }
                return true;
            case "clip":
                GUIUtility.systemCopyBuffer = rest;
                return true;
            case "click":
                Click(rest, print);
                return true;
            case "clickat":
                if (args.Length == 2 && float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
                    ClickAt(new Vector2(x, y));
                else print("usage: clickat X Y");
                return true;
            case "wheel":
                if (float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out float notches)) Mouse.current.Wheel(notches);
                else print("usage: wheel N");
                return true;
            case "show":
                Show(print);
                return true;
            default:
                return false;
        }
    }

    // A US layout: shift for capitals and the symbols above digits and punctuation.
    private static Key[] KeysFor(char c)
    {
        if (c >= 'a' && c <= 'z') return new[] { Key.A + (c - 'a') };
        if (c >= 'A' && c <= 'Z') return new[] { Key.LeftShift, Key.A + (c - 'A') };
        if (c == '0') return new[] { Key.Digit0 };
        if (c >= '1' && c <= '9') return new[] { Key.Digit1 + (c - '1') };
        if (c == ')') return new[] { Key.LeftShift, Key.Digit0 };
        int i = "!@#$%^&*(".IndexOf(c);
        if (i >= 0) return new[] { Key.LeftShift, Key.Digit1 + i };
        if (c == ' ') return new[] { Key.Space };
        if ((i = Plain.IndexOf(c)) >= 0) return new[] { Punctuation[i] };
        if ((i = Shifted.IndexOf(c)) >= 0) return new[] { Key.LeftShift, Punctuation[i] };
        return null;
    }

    private static void Click(string name, Action<string> print)
    {
        // Among active objects of that name, one with a button first, then the newest.
        GameObject target = UnityEngine.Object.FindObjectsOfType<GameObject>().Where(g => g.name == name)
            .OrderBy(g => g.GetComponent<Button>() != null).LastOrDefault();
        if (target == null) { print("no active object named " + name); return; }
        RectTransform rect = target.transform as RectTransform;
        Mouse.current.MoveTo(rect != null ? (Vector2)rect.TransformPoint(rect.rect.center) : (Vector2)target.transform.position);
        Mouse.current.Click();
        Button button = target.GetComponent<Button>();
        // A button found by name gets its onClick here even when another element covers it, unlike
        // Unity, whose EventSystem sends a click only to the topmost raycast hit under the
        // pointer.
        if (button != null && button.isActiveAndEnabled && button.interactable) button.onClick.Invoke();
    }

    private static void ClickAt(Vector2 point)
    {
        Mouse.current.MoveTo(point);
        Mouse.current.Click();
        // The topmost button under the point: the highest root canvas, then the newest.
        Button hit = UnityEngine.Object.FindObjectsOfType<Button>()
            .Where(b => b.isActiveAndEnabled && b.interactable && b.transform is RectTransform r && RectTransformUtility.RectangleContainsScreenPoint(r, point))
            .OrderBy(b => RootCanvas(b.transform)?.sortingOrder ?? 0).LastOrDefault();
        // The hit is picked only by root canvas sorting order and enumeration order, unlike
        // Unity's GraphicRaycaster, which also orders by hierarchy depth and finds only graphics
        // marked as raycast targets.
        hit?.onClick.Invoke();
    }

    private static Canvas RootCanvas(Transform t)
    {
        Canvas root = null;
        for (; t != null; t = t.parent) root = t.GetComponent<Canvas>() ?? root;
        return root;
    }

    private static void Show(Action<string> print)
    {
        var roots = UnityEngine.Object.FindObjectsOfType<Canvas>().Where(c => c.enabled && RootCanvas(c.transform) == c).OrderBy(c => c.sortingOrder);
        foreach (Canvas canvas in roots)
        {
            print("[" + canvas.name + "]");
            Walk(canvas.transform, print);
        }
    }

    private static void Walk(Transform t, Action<string> print)
    {
        if (!t.gameObject.activeSelf) return;
        TextMeshProUGUI text = t.GetComponent<TextMeshProUGUI>();
        if (text != null && text.enabled) print(t.name + ": " + (text.text ?? "").Replace("\r", "").Replace("\n", "\\n"));
        for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), print);
    }
}
