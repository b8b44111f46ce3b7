/*
 * Stand-in for the native AdaptObjectBrowser.dll, the robot controller's client API.
 * The controller is a device and is not rebuilt: this stand-in serves the object tree read at
 * Connect from the text file that ADAPT_OBJECTBROWSER_TREE names, one object a line, its full URL
 * and its type number, e.g. "RAPID/T_ROB1 10". Strings cross the boundary as UTF-16; the tree
 * file is read as ASCII. A return code below 0 means failure.
 */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

#define ERR_CONNECT (-2)
#define ERR_NO_CLIENT (-3)
#define ERR_NO_OBJECT (-4)
#define ERR_NO_ERROR_INFO (-5)

typedef struct { char *url; int type; } Node;
typedef struct { int connected; Node *nodes; int count; char error[1024]; } Client;

#pragma pack(push, 4)
typedef struct { char16_t *name; int type; } RobObject;
#pragma pack(pop)

static Client *clients;
static int clientCount;
static char generalError[1024];

static char16_t *Widen(const char *s)
{
	size_t n = strlen(s);
	char16_t *w = malloc((n + 1) * sizeof(char16_t));
	for (size_t i = 0; i < n; i++)
		w[i] = (unsigned char)s[i];
	w[n] = 0;
	return w;
}

/* Drops one leading and one trailing "/" from s, in place. */
static char *TrimSlashes(char *s)
{
	size_t len = strlen(s);
	if (len > 0 && s[len - 1] == '/')
		s[--len] = 0;
	if (s[0] == '/')
		memmove(s, s + 1, len);
	return s;
}

static char *Narrow(const char16_t *w)
{
	size_t n = 0;
	while (w && w[n])
		n++;
	char *s = malloc(n + 1);
	for (size_t i = 0; i < n; i++)
		s[i] = w[i] < 128 ? (char)w[i] : '?';
	s[n] = 0;
	return s;
}

static Client *Find(int client)
{
	return client >= 0 && client < clientCount && clients[client].connected ? &clients[client] : NULL;
}

static int CopyError(const char *error, char16_t **s)
{
	if (!error[0])
		return ERR_NO_ERROR_INFO;
	*s = Widen(error);
	return 0;
}

int Connect(const char16_t *url, unsigned int clientID, int *client)
{
	(void)url;
	(void)clientID;
	const char *path = getenv("ADAPT_OBJECTBROWSER_TREE");
	FILE *f = path ? fopen(path, "r") : NULL;
	if (!f)
	{
		if (path)
			snprintf(generalError, sizeof generalError, "cannot read the object tree file '%s'", path);
		else
			snprintf(generalError, sizeof generalError, "ADAPT_OBJECTBROWSER_TREE names no object tree file");
		return ERR_CONNECT;
	}
	clients = realloc(clients, (clientCount + 1) * sizeof(Client));
	Client *c = &clients[clientCount];
	memset(c, 0, sizeof *c);
	c->connected = 1;
	char *line = NULL;
	size_t capacity = 0;
	while (getline(&line, &capacity, f) >= 0)
	{
		line[strcspn(line, "\r\n")] = 0;
		char *space = strrchr(line, ' ');
		if (!space)
			continue;
		*space = 0;
		c->nodes = realloc(c->nodes, (c->count + 1) * sizeof(Node));
		c->nodes[c->count].url = TrimSlashes(strdup(line));
		c->nodes[c->count].type = atoi(space + 1);
		c->count++;
	}
	free(line);
	fclose(f);
	*client = clientCount++;
	return 0;
}

void Disconnect(int client)
{
	Client *c = Find(client);
	if (!c)
		return;
	for (int i = 0; i < c->count; i++)
		free(c->nodes[i].url);
	free(c->nodes);
	c->nodes = NULL;
	c->count = 0;
	c->connected = 0;
}

void FreeArray(RobObject *p, int n)
{
	for (int i = 0; p && i < n; i++)
		free(p[i].name);
	free(p);
}

int GetChildren(int client, const char16_t *parent, RobObject **children, int *n, int *size)
{
	*children = NULL;
	*n = 0;
	*size = sizeof(RobObject);
	Client *c = Find(client);
	if (!c)
		return ERR_NO_CLIENT;
	char *url = TrimSlashes(Narrow(parent));
	size_t len = strlen(url);
	int found = len == 0;
	for (int i = 0; i < c->count; i++)
	{
		const char *child = c->nodes[i].url;
		if (strcmp(child, url) == 0)
			found = 1;
		else if (len == 0 || (strncmp(child, url, len) == 0 && child[len] == '/'))
		{
			const char *name = len == 0 ? child : child + len + 1;
			if (strchr(name, '/'))
				continue;
			*children = realloc(*children, (*n + 1) * sizeof(RobObject));
			(*children)[*n].name = Widen(name);
			(*children)[*n].type = c->nodes[i].type;
			(*n)++;
		}
	}
	if (!found)
	{
		snprintf(c->error, sizeof c->error, "no object at the URL '%s'", url);
		FreeArray(*children, *n);
		*children = NULL;
		*n = 0;
		free(url);
		return ERR_NO_OBJECT;
	}
	free(url);
	return 0;
}

void FreeString(char16_t *s)
{
	free(s);
}

int GetLastErrorInfo(int client, char16_t **s)
{
	Client *c = Find(client);
	return c ? CopyError(c->error, s) : ERR_NO_CLIENT;
}

int GetLastErrorInfoGeneral(char16_t **s)
{
	return CopyError(generalError, s);
}
