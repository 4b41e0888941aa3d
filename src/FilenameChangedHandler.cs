/*
 * Handler signature for IEditableDocument's FilenameChanged event, raised when a document's file
 * name changes.
 */
using System;

internal delegate void FilenameChangedHandler(object sender, EventArgs e);
