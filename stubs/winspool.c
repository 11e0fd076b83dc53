/*
 * Stand-in for the Windows print spooler's API (winspool.drv): only EnumPrintersA. It lists the local
 * queues of the machine's printers file ($STUB_MACHINE/printers, one a line: name, port and driver,
 * separated by tabs, each line ending in a newline) as PRINTER_INFO_2 records, strings after the records.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/// <summary>
/// PRINTER_INFO_2 in its C layout: 13 pointers, then 8 four-byte fields
/// </summary>
typedef struct
{
	char *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
	void *pDevMode;
	char *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
	void *pSecurityDescriptor;
	unsigned int Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2;

/// <summary>
/// Fills buffer with a record for each queue; with a buffer too small it sets the bytes needed and
/// returns 0
/// </summary>
int EnumPrintersA(unsigned int flags, char *name, unsigned int level, unsigned char *buffer,
	unsigned int size, unsigned int *needed, unsigned int *returned)
{
	static char text[65536];
	char path[4096];
	size_t length = 0;
	unsigned int count = 0;

	snprintf(path, sizeof path, "%s/printers", getenv("STUB_MACHINE"));
	FILE *file = fopen(path, "r");
	if (file != NULL)
	{
		length = fread(text, 1, sizeof text, file);
		fclose(file);
	}
	// Each tab and line end becomes the end of a string
	for (size_t i = 0; i < length; i++)
	{
		if (text[i] == '\n')
			count++;
		if (text[i] == '\t' || text[i] == '\n')
			text[i] = 0;
	}
	*needed = count * sizeof(PRINTER_INFO_2) + length;
	*returned = 0;
	if (size < *needed)
		return 0;

	PRINTER_INFO_2 *records = (PRINTER_INFO_2 *)buffer;
	char *strings = (char *)buffer + count * sizeof(PRINTER_INFO_2);
	memset(records, 0, count * sizeof(PRINTER_INFO_2));
	memcpy(strings, text, length);
	for (unsigned int i = 0; i < count; i++)
	{
		records[i].pPrinterName = strings;
		strings += strlen(strings) + 1;
		records[i].pPortName = strings;
		strings += strlen(strings) + 1;
		records[i].pDriverName = strings;
		strings += strlen(strings) + 1;
	}
	*returned = count;
	return 1;
}
