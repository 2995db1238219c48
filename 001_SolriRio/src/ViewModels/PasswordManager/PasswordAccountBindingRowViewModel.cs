using System;
using CommunityToolkit.Mvvm.ComponentModel;
using SolriRio.Common.PasswordManager;

namespace SolriRio.ViewModels.PasswordManager;

/// <summary>
/// Single chip in the Add / Edit Account dialog's Bindings table.
/// Holds the user's display text, whether the row is a URL or an app, and
/// whether the text carries an email or username prefix.
/// </summary>
public sealed partial class PasswordAccountBindingRowViewModel : ObservableObject
{
    [ObservableProperty] private string displayText;
    [ObservableProperty] private bool isUrl;
    [ObservableProperty] private bool showEmailPrefix;
    [ObservableProperty] private bool showUsernamePrefix;
    [ObservableProperty] private bool isEditing;
    [ObservableProperty] private string editText = string.Empty;
    [ObservableProperty] private bool isInvalidAddress;

    public PasswordAccountBindingRowViewModel(
        string displayText,
        bool isUrl,
        bool showEmailPrefix,
        bool showUsernamePrefix)
    {
        DisplayText = displayText;
        IsUrl = isUrl;
        ShowEmailPrefix = showEmailPrefix;
        ShowUsernamePrefix = showUsernamePrefix;
    }

    /// <summary>
    /// The string that gets persisted for this binding: the display text,
    /// prefixed with <c>@</c> for email bindings and with <c>#</c> for
    /// username bindings.
    /// </summary>
    public string PersistedText
    {
        get
        {
            // Email is checked first, so if both flags were set, only "@" would be prepended.
            if (ShowEmailPrefix)
            {
                return "@" + DisplayText;
            }

            if (ShowUsernamePrefix)
            {
                return "#" + DisplayText;
            }

            return DisplayText;
        }
    }

    /// <summary>
    /// Enter the inline editing state by seeding <see cref="EditText"/> with
    /// the current display text. The UI TextBox binds to <see cref="EditText"/>.
    /// </summary>
    public void BeginEdit()
    {
        EditText = DisplayText;
        IsInvalidAddress = false;
        IsEditing = true;
    }

    /// <summary>
    /// Drops any in-progress edit text and returns to display mode.
    /// </summary>
    public void CancelEdit()
    {
        IsEditing = false;
        EditText = DisplayText;
        IsInvalidAddress = false;
    }

    /// <summary>
    /// Finalize the inline edit:
    /// <list type="bullet">
    /// <item>Empty text → display text cleared and editing ended.</item>
    /// <item>Leading <c>@</c> → email address; the prefix is stripped from
    /// the display text and shown via <see cref="ShowEmailPrefix"/>.</item>
    /// <item>Leading <c>#</c> → explicit username; the prefix is stripped from
    /// the display text and shown via <see cref="ShowUsernamePrefix"/>.</item>
    /// <item>URL rows have their text normalized; an invalid address keeps
    /// the row in edit mode with an inline error.</item>
    /// </list>
    /// </summary>
    public void SaveEdit()
    {
        string typed = EditText.Trim();
        if (typed.Length == 0)
        {
            ClearAndEndEdit();
            return;
        }

        bool email = typed.StartsWith("@", StringComparison.Ordinal);
        // A string cannot start with both characters, so at most one of the two prefix flags is
        // ever set.
        bool username = typed.StartsWith("#", StringComparison.Ordinal) && !email;
        bool explicitPrefix = email || username;
        // A lone "@" or "#" leaves an empty core, which then follows the invalid-input path below.
        string core = explicitPrefix
            ? (typed.Length > 1 ? typed.Substring(1) : string.Empty)
            : typed;
        string normalized = IsUrl
            ? UrlNormalizer.NormalizeUrl(core)
            : core;

        if (string.IsNullOrEmpty(normalized))
        {
            // URL row with invalid text → keep row, show inline error.
            // App rows still clear on bad input.
            if (IsUrl)
            {
                IsInvalidAddress = true;
                // The row stays in edit mode with EditText kept, so the user can correct the
                // address; the next keystroke clears the error.
                return;
            }

            ClearAndEndEdit();
            return;
        }

        // The flags come only from this edit's text: "#bob" stores "bob" with the username flag,
        // so PersistedText is "#bob".
        DisplayText = normalized;
        ShowEmailPrefix = email;
        ShowUsernamePrefix = username;
        IsEditing = false;
    }

    private void ClearAndEndEdit()
    {
        DisplayText = string.Empty;
        ShowEmailPrefix = false;
        ShowUsernamePrefix = false;
        IsEditing = false;
    }

    /// <summary>
    /// Any change to EditText, including the reseeding in BeginEdit and CancelEdit, clears the
    /// address error.
    /// </summary>
    partial void OnEditTextChanged(string value)
    {
        IsInvalidAddress = false;
    }
}
