/* Stand-in for the Windows zlib builds zlib1_64 / zlib1_32 that Nebula loads: a shim built as
   libzlib1_64.so that exports compress and uncompress with the 32-bit lengths Nebula passes and
   hands the work on to the machine's zlib (compress2 / uncompress2 take unsigned long lengths). */

int compress2(unsigned char *dest, unsigned long *destLen, const unsigned char *source,
              unsigned long sourceLen, int level);
int uncompress2(unsigned char *dest, unsigned long *destLen, const unsigned char *source,
                unsigned long *sourceLen);

int compress(unsigned char *dest, int *destLen, const unsigned char *source, int sourceLen)
{
    unsigned long len = (unsigned long)*destLen;
    int result = compress2(dest, &len, source, (unsigned long)sourceLen, -1);
    *destLen = (int)len;
    return result;
}

int uncompress(unsigned char *dest, int *destLen, const unsigned char *source, int sourceLen)
{
    unsigned long len = (unsigned long)*destLen;
    unsigned long srcLen = (unsigned long)sourceLen;
    int result = uncompress2(dest, &len, source, &srcLen);
    *destLen = (int)len;
    return result;
}
