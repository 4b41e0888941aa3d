/*
 * Handler signature for IEditableDocument's DirtyChanged event, raised when the unsaved-changes
 * state changes.
 */
using System;

internal delegate void DirtyChangedHandler(object sender, EventArgs e);
