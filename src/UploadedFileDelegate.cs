/*
 * Callback signature taking a file string and an id string, returning nothing.
 */
namespace BelbeRix {
    public delegate void UploadedFile(string file, string id);
}
