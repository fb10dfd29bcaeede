/* Stand-in for the handheld sync manager's conduit manager, CondMgr.dll (built as libCondMgr.so).
   The registered conduits are kept as creator IDs, one a line, in the text file that the
   CONDMGR_REGISTRY environment variable names. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define CM_ERR_NOT_REGISTERED -1
#define CM_ERR_REGISTRY_FILE -2

int CmRemoveConduitByCreatorID(const char *creatorID)
{
	const char *path = getenv("CONDMGR_REGISTRY");
	char tmp[4096], line[256];
	FILE *in, *out;
	int found = 0;

	if (path == NULL || (in = fopen(path, "r")) == NULL)
		return CM_ERR_REGISTRY_FILE;
	snprintf(tmp, sizeof tmp, "%s.tmp", path);
	if ((out = fopen(tmp, "w")) == NULL) {
		fclose(in);
		return CM_ERR_REGISTRY_FILE;
	}
	while (fgets(line, sizeof line, in) != NULL) {
		line[strcspn(line, "\r\n")] = '\0';
		if (strcmp(line, creatorID) == 0)
			found = 1;
		else
			fprintf(out, "%s\n", line);
	}
	fclose(in);
	fclose(out);
	if (!found) {
		remove(tmp);
		return CM_ERR_NOT_REGISTERED;
	}
	return rename(tmp, path) == 0 ? 0 : CM_ERR_REGISTRY_FILE;
}
