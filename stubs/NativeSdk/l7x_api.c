/* Stand-in for the native l7x SDK data library (libl7x_api.so), which the client requires beside the
 * shim and loads first. The stand-in engine keeps no data here: it reads its dictionaries from the model folders. */
const char *l7x_api_version(void) { return "stand-in 1"; }
