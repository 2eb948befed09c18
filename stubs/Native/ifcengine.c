/* Stand-in for the RDF IfcEngine (ifcengine.dll) that the IFC importer (019) and exporter (011)
 * P/Invoke through stubs/IfcEngine (class IfcEngine.x86_64). Not the engine: it reads an IFC STEP file
 * (ISO 10303-21) into instances and attribute values and answers the SDAI read calls that the
 * importer makes; for the exporter it keeps the instances, attributes and aggregates put into a new
 * model and writes them as a STEP file. An attribute name starting with '*' is derived (written '*').
 * Attribute names are known for the entity types listed in SCHEMA below (IFC2X3 / IFC4 share these
 * positions); inverse attributes are found by scanning the relations that point at an instance.
 * It tessellates nothing: geometry is only what the file states as triangles, read by IFCModel.
 * Handles are pointers: a model, an instance, an aggregate (a list value), an ADB (a typed value),
 * an entity (an interned type). Every buffer handed out lives until the model is closed. */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef int64_t I64;
enum { sdaiADB = 1, sdaiAGGR, sdaiBINARY, sdaiBOOLEAN, sdaiENUM, sdaiINSTANCE, sdaiINTEGER, sdaiLOGICAL,
       sdaiREAL, sdaiSTRING, sdaiUNICODE };

/* kinds: '$' unset, '*' derived, 'i' integer, 'r' real, 's' string, 'e' enumeration (s without dots),
 * '#' reference (i = id), 'l' list (n, l), 't' typed value (s = type name, l[0] = value) */
typedef struct Model Model;
typedef struct V { char k; char *s; double r; I64 i; int n; struct V **l; Model *m; } V;
typedef struct Ent { char *up, *camel; const char *attrs; char flag; Model *m; } Ent;
typedef struct Inst { I64 id; Ent *e; V *args; Model *m; } Inst;
struct Model { Inst **inst; int ninst, cinst; Ent **ents; int nents; V *header[10]; void **mem; int nmem, cmem; char schema[32]; };

#define ROOT "GlobalId,OwnerHistory,Name,Description"
#define PRODUCT ROOT ",ObjectType,ObjectPlacement,Representation"
#define ELEMENT PRODUCT ",Tag"
#define SPATIAL PRODUCT ",LongName,CompositionType"
#define QUANTITY "Name,Description,Unit"
/* "Name|flag|attributes": flag P marks a product (IfcProduct's extent) */
static const char *SCHEMA[] = {
  "IfcProject|-|" ROOT ",ObjectType,LongName,Phase,RepresentationContexts,UnitsInContext",
  "IfcSite|P|" SPATIAL ",RefLatitude,RefLongitude,RefElevation,LandTitleNumber,SiteAddress",
  "IfcBuilding|P|" SPATIAL ",ElevationOfRefHeight,ElevationOfTerrain,BuildingAddress",
  "IfcBuildingStorey|P|" SPATIAL ",Elevation",
  "IfcSpace|P|" SPATIAL ",InteriorOrExteriorSpace,ElevationWithFlooring",
  "IfcGrid|P|" PRODUCT ",UAxes,VAxes,WAxes",
  "IfcDoor|P|" ELEMENT ",OverallHeight,OverallWidth", "IfcWindow|P|" ELEMENT ",OverallHeight,OverallWidth",
  "IfcWall|P|" ELEMENT, "IfcWallStandardCase|P|" ELEMENT, "IfcSlab|P|" ELEMENT, "IfcRoof|P|" ELEMENT,
  "IfcStair|P|" ELEMENT, "IfcColumn|P|" ELEMENT, "IfcBeam|P|" ELEMENT, "IfcMember|P|" ELEMENT,
  "IfcPlate|P|" ELEMENT, "IfcRailing|P|" ELEMENT, "IfcCovering|P|" ELEMENT, "IfcCurtainWall|P|" ELEMENT,
  "IfcFooting|P|" ELEMENT, "IfcBuildingElementProxy|P|" ELEMENT, "IfcFurnishingElement|P|" ELEMENT,
  "IfcFlowTerminal|P|" ELEMENT, "IfcFlowSegment|P|" ELEMENT, "IfcFlowFitting|P|" ELEMENT,
  "IfcOpeningElement|P|" ELEMENT, "IfcDistributionElement|P|" ELEMENT,
  "IfcGridAxis|-|AxisTag,AxisCurve,SameSense", "IfcPolyline|-|Points", "IfcCartesianPoint|-|Coordinates",
  "IfcDirection|-|DirectionRatios", "IfcLocalPlacement|-|PlacementRelTo,RelativePlacement",
  "IfcAxis2Placement3D|-|Location,Axis,RefDirection", "IfcAxis2Placement2D|-|Location,RefDirection",
  "IfcRelAggregates|-|" ROOT ",RelatingObject,RelatedObjects",
  "IfcRelContainedInSpatialStructure|-|" ROOT ",RelatedElements,RelatingStructure",
  "IfcRelDefinesByProperties|-|" ROOT ",RelatedObjects,RelatingPropertyDefinition",
  "IfcRelDefinesByType|-|" ROOT ",RelatedObjects,RelatingType",
  "IfcRelAssociatesMaterial|-|" ROOT ",RelatedObjects,RelatingMaterial",
  "IfcPropertySet|-|" ROOT ",HasProperties", "IfcElementQuantity|-|" ROOT ",MethodOfMeasurement,Quantities",
  "IfcPropertySingleValue|-|Name,Description,NominalValue,Unit",
  "IfcComplexProperty|-|Name,Description,UsageName,HasProperties",
  "IfcQuantityLength|-|" QUANTITY ",LengthValue", "IfcQuantityArea|-|" QUANTITY ",AreaValue",
  "IfcQuantityVolume|-|" QUANTITY ",VolumeValue", "IfcQuantityCount|-|" QUANTITY ",CountValue",
  "IfcQuantityWeight|-|" QUANTITY ",WeightValue", "IfcQuantityTime|-|" QUANTITY ",TimeValue",
  "IfcMaterial|-|Name", "IfcMaterialLayer|-|Material,LayerThickness,IsVentilated",
  "IfcMaterialLayerSet|-|MaterialLayers,LayerSetName",
  "IfcMaterialLayerSetUsage|-|ForLayerSet,LayerSetDirection,DirectionSense,OffsetFromReferenceLine",
  "IfcUnitAssignment|-|Units", "IfcSIUnit|-|*Dimensions,UnitType,Prefix,Name",
  "IfcDimensionalExponents|-|LengthExponent,MassExponent,TimeExponent,ElectricCurrentExponent,ThermodynamicTemperatureExponent,AmountOfSubstanceExponent,LuminousIntensityExponent",
  "IfcPerson|-|Id,FamilyName,GivenName,MiddleNames,PrefixTitles,SuffixTitles,Roles,Addresses",
  "IfcOrganization|-|Id,Name,Description,Roles,Addresses", "IfcPersonAndOrganization|-|ThePerson,TheOrganization,Roles",
  "IfcApplication|-|ApplicationDeveloper,Version,ApplicationFullName,ApplicationIdentifier",
  "IfcOwnerHistory|-|OwningUser,OwningApplication,State,ChangeAction,LastModifiedDate,LastModifyingUser,LastModifyingApplication,CreationDate",
  "IfcGeometricRepresentationContext|-|ContextIdentifier,ContextType,CoordinateSpaceDimension,Precision,WorldCoordinateSystem,TrueNorth",
  "IfcGeometricRepresentationSubContext|-|ContextIdentifier,ContextType,*CoordinateSpaceDimension,*Precision,*WorldCoordinateSystem,*TrueNorth,ParentContext,TargetScale,TargetView,UserDefinedTargetView",
  "IfcRepresentationMap|-|MappingOrigin,MappedRepresentation", "IfcMappedItem|-|MappingSource,MappingTarget",
  "IfcCartesianTransformationOperator3DnonUniform|-|Axis1,Axis2,LocalOrigin,Scale,Axis3,Scale2,Scale3",
  "IfcConversionBasedUnit|-|Dimensions,UnitType,Name,ConversionFactor",
  "IfcMeasureWithUnit|-|ValueComponent,UnitComponent",
  "IfcProductDefinitionShape|-|Name,Description,Representations",
  "IfcShapeRepresentation|-|ContextOfItems,RepresentationIdentifier,RepresentationType,Items",
  "IfcTriangulatedFaceSet|-|Coordinates,Normals,Closed,CoordIndex,PnIndex",
  "IfcCartesianPointList3D|-|CoordList", "IfcFacetedBrep|-|Outer", "IfcClosedShell|-|CfsFaces",
  "IfcFace|-|Bounds", "IfcFaceOuterBound|-|Bound,Orientation", "IfcFaceBound|-|Bound,Orientation",
  "IfcPolyLoop|-|Polygon", "IfcStyledItem|-|Item,Styles,Name",
  "IfcPresentationStyleAssignment|-|Styles", "IfcSurfaceStyle|-|Name,Side,Styles",
  "IfcSurfaceStyleRendering|-|SurfaceColour,Transparency,DiffuseColour,TransmissionColour,DiffuseTransmissionColour,ReflectionColour,SpecularColour,SpecularHighlight,ReflectanceMethod",
  "IfcSurfaceStyleShading|-|SurfaceColour",
  "IfcColourRgb|-|Name,Red,Green,Blue",
  "IfcWallType|-|" ROOT ",ApplicableOccurrence,HasPropertySets", "IfcSlabType|-|" ROOT ",ApplicableOccurrence,HasPropertySets",
  "IfcDoorType|-|" ROOT ",ApplicableOccurrence,HasPropertySets", "IfcColumnType|-|" ROOT ",ApplicableOccurrence,HasPropertySets",
  0 };
/* inverse attribute: name, the relations that point here, the attribute that points */
static const char *INVERSE[][3] = {
  { "IsDecomposedBy", "IFCRELAGGREGATES", "RelatingObject" },
  { "ContainsElements", "IFCRELCONTAINEDINSPATIALSTRUCTURE", "RelatingStructure" },
  { "IsDefinedBy", "IFCRELDEFINESBYPROPERTIES IFCRELDEFINESBYTYPE", "RelatedObjects" },
  { "HasAssociations", "IFCRELASSOCIATESMATERIAL", "RelatedObjects" },
  { "StyledByItem", "IFCSTYLEDITEM", "Item" } };

static void *keep(Model *m, void *p) {
  if (m->nmem == m->cmem) { m->cmem = m->cmem ? 2 * m->cmem : 256; m->mem = realloc(m->mem, m->cmem * sizeof(void *)); }
  return m->mem[m->nmem++] = p;
}
static void *zalloc(Model *m, size_t n) { return keep(m, calloc(1, n)); }
static V *newv(Model *m, char k) { V *v = zalloc(m, sizeof(V)); v->m = m; v->k = k; return v; }
static char *sdup(Model *m, const char *s, size_t n) { char *d = zalloc(m, n + 1); memcpy(d, s, n); return d; }

/* ---- reading the STEP text ---- */
static const char *ws(const char *p) {
  for (;;) {
    while (isspace((unsigned char)*p)) p++;
    if (p[0] == '/' && p[1] == '*') { const char *e = strstr(p + 2, "*/"); p = e ? e + 2 : p + strlen(p); }
    else return p;
  }
}
static size_t utf8(char *d, unsigned u) {
  if (u < 0x80) { d[0] = (char)u; return 1; }
  if (u < 0x800) { d[0] = (char)(0xC0 | u >> 6); d[1] = (char)(0x80 | (u & 63)); return 2; }
  d[0] = (char)(0xE0 | u >> 12); d[1] = (char)(0x80 | ((u >> 6) & 63)); d[2] = (char)(0x80 | (u & 63)); return 3;
}
static V *value(Model *m, const char **pp);
static V *list(Model *m, const char **pp) { /* at '(' */
  const char *p = ws(*pp + 1); V *v = newv(m, 'l'); int cap = 0;
  while (*p && *p != ')') {
    if (v->n == cap) { cap = cap ? 2 * cap : 4; v->l = realloc(v->l, cap * sizeof(V *)); }
    v->l[v->n++] = value(m, &p);
    p = ws(p); if (*p == ',') p = ws(p + 1);
  }
  if (v->l) keep(m, v->l);
  *pp = *p ? p + 1 : p; return v;
}
static V *value(Model *m, const char **pp) {
  const char *p = ws(*pp); V *v = newv(m, 0);
  if (*p == '$' || *p == '*') { v->k = *p++; }
  else if (*p == '(') { v = list(m, &p); }
  else if (*p == '#') { v->k = '#'; v->i = strtoll(p + 1, (char **)&p, 10); }
  else if (*p == '\'') {
    const char *b = ++p; size_t n = 0; unsigned u;
    while (*p && !(p[0] == '\'' && p[1] != '\'')) p += p[0] == '\'' ? 2 : 1;
    char *s = zalloc(m, 3 * (p - b) + 1);
    for (const char *c = b; c < p;) { /* '' and the \\, \X\hh and \X2\hhhh...\X0\ escapes */
      if (c[0] == '\'') { s[n++] = '\''; c += 2; }
      else if (!strncmp(c, "\\X2\\", 4)) {
        for (c += 4; c + 4 <= p && isxdigit((unsigned char)*c) && sscanf(c, "%4x", &u) == 1; c += 4) n += utf8(s + n, u);
        if (!strncmp(c, "\\X0\\", 4)) c += 4;
      }
      else if (!strncmp(c, "\\X\\", 3) && c + 5 <= p && sscanf(c + 3, "%2x", &u) == 1) { n += utf8(s + n, u); c += 5; }
      else if (c[0] == '\\' && c[1] == '\\') { s[n++] = '\\'; c += 2; }
      else s[n++] = *c++;
    }
    if (*p) p++;
    v->k = 's'; v->s = s;
  }
  else if (*p == '.' && isalpha((unsigned char)p[1])) {
    const char *e = strchr(p + 1, '.'); if (!e) e = p + strlen(p);
    v->k = 'e'; v->s = sdup(m, p + 1, e - p - 1); p = *e ? e + 1 : e;
  }
  else if (isalpha((unsigned char)*p)) { /* typed value TYPE(value) */
    const char *b = p; while (isalnum((unsigned char)*p) || *p == '_') p++;
    v->k = 't'; v->s = sdup(m, b, p - b); p = ws(p);
    if (*p == '(') { V *l = list(m, &p); v->l = l->l; v->n = l->n; }
  }
  else {
    char *e; const char *b = p; double r = strtod(p, &e); p = e;
    int real = 0; for (; b < p; b++) if (*b == '.' || *b == 'E' || *b == 'e') real = 1;
    if (real) { v->k = 'r'; v->r = r; } else { v->k = 'i'; v->i = (I64)r; }
  }
  *pp = p; return v;
}

static Ent *entity(Model *m, const char *up) {
  for (int i = 0; i < m->nents; i++) if (!strcasecmp(m->ents[i]->up, up)) return m->ents[i];
  Ent *e = zalloc(m, sizeof(Ent)); size_t n = strlen(up); e->m = m;
  e->up = sdup(m, up, n); for (char *c = e->up; *c; c++) *c = toupper((unsigned char)*c);
  e->attrs = ELEMENT; e->flag = '-';
  for (const char **s = SCHEMA; *s; s++) {
    const char *bar = strchr(*s, '|');
    if ((size_t)(bar - *s) == n && !strncasecmp(*s, up, n)) { e->camel = sdup(m, *s, n); e->flag = bar[1]; e->attrs = bar + 3; }
  }
  /* IFC4 adds PredefinedType to the building elements and the grid */
  if (!strncmp(m->schema, "IFC4", 4) && (e->attrs == (const char *)ELEMENT || !strcmp(e->attrs, ELEMENT) || !strcasecmp(up, "IfcGrid"))) {
    char b[512]; snprintf(b, sizeof b, "%s,PredefinedType", e->attrs); e->attrs = sdup(m, b, strlen(b));
  }
  if (!e->camel) { /* a type the table does not know: "Ifc" and the rest in lower case */
    e->camel = sdup(m, up, n); for (size_t i = 0; i < n; i++) e->camel[i] = i < 3 ? "Ifc"[i] : tolower((unsigned char)up[i]);
  }
  m->ents = realloc(m->ents, (m->nents + 1) * sizeof(Ent *)); return m->ents[m->nents++] = e;
}
static int byid(const void *a, const void *b) { I64 x = (*(Inst **)a)->id, y = (*(Inst **)b)->id; return x < y ? -1 : x > y; }
static Inst *find(Model *m, I64 id) {
  int lo = 0, hi = m->ninst - 1;
  while (lo <= hi) { int mid = (lo + hi) / 2; if (m->inst[mid]->id == id) return m->inst[mid]; if (m->inst[mid]->id < id) lo = mid + 1; else hi = mid - 1; }
  return 0;
}

I64 sdaiOpenModelBN(I64 repository, const char *fileName, const char *schemaName) {
  FILE *f = fopen(fileName, "rb"); if (!f) return 0;
  fseek(f, 0, SEEK_END); long len = ftell(f); fseek(f, 0, SEEK_SET);
  char *text = malloc(len + 1); len = (long)fread(text, 1, len, f); text[len] = 0; fclose(f);
  if (!strstr(text, "ISO-10303-21")) { free(text); return 0; }
  Model *m = calloc(1, sizeof(Model)); keep(m, text);
  const char *p = strstr(text, "HEADER;"), *data = strstr(text, "DATA;");
  for (p = p ? p + 7 : text; data && p < data;) { /* FILE_DESCRIPTION, FILE_NAME, FILE_SCHEMA */
    p = ws(p); const char *b = p; while (isalnum((unsigned char)*p) || *p == '_') p++;
    size_t n = p - b; p = ws(p);
    if (*p != '(') { p = strchr(p, ';'); if (!p) break; p++; continue; }
    V *a = list(m, &p);
    if (n == 16 && !strncmp(b, "FILE_DESCRIPTION", n)) for (int i = 0; i < 2 && i < a->n; i++) m->header[i] = a->l[i];
    if (n == 9 && !strncmp(b, "FILE_NAME", n)) for (int i = 0; i < 7 && i < a->n; i++) m->header[2 + i] = a->l[i];
    if (n == 11 && !strncmp(b, "FILE_SCHEMA", n) && a->n) {
      m->header[9] = a->l[0];
      if (a->l[0]->k == 'l' && a->l[0]->n && a->l[0]->l[0]->k == 's') snprintf(m->schema, sizeof m->schema, "%s", a->l[0]->l[0]->s);
    }
    p = ws(p); if (*p == ';') p++;
  }
  for (p = data ? data + 5 : text + len; *(p = ws(p)) == '#';) {
    Inst *in = zalloc(m, sizeof(Inst)); in->m = m; in->id = strtoll(p + 1, (char **)&p, 10);
    p = ws(p); if (*p == '=') p = ws(p + 1);
    const char *b = p; while (isalnum((unsigned char)*p) || *p == '_') p++;
    char name[128]; size_t n = p - b < 127 ? p - b : 127; memcpy(name, b, n); name[n] = 0;
    in->e = entity(m, name); p = ws(p);
    if (*p != '(') break;
    in->args = list(m, &p); p = ws(p); if (*p == ';') p++;
    if (m->ninst == m->cinst) { m->cinst = m->cinst ? 2 * m->cinst : 64; m->inst = realloc(m->inst, m->cinst * sizeof(Inst *)); }
    m->inst[m->ninst++] = in;
  }
  if (m->ninst) qsort(m->inst, m->ninst, sizeof(Inst *), byid);
  return (I64)(intptr_t)m;
}

void sdaiCloseModel(I64 model) {
  Model *m = (Model *)(intptr_t)model; if (!m) return;
  for (int i = 0; i < m->nmem; i++) free(m->mem[i]);
  free(m->mem); free(m->inst); free(m->ents); free(m);
}
void cleanMemory(I64 model, I64 mode) { (void)model; (void)mode; }

/* ---- answering ---- */
static void *unicode(Model *m, const char *s) { /* UTF-8 to UTF-16LE, zero-terminated */
  size_t n = strlen(s), k = 0; uint16_t *w = zalloc(m, (n + 1) * 2 * sizeof(uint16_t));
  for (const unsigned char *c = (const unsigned char *)s; *c;) {
    uint32_t u = *c++;
    if (u >= 0xF0 && c[0] && c[1] && c[2]) { u = ((u & 7) << 18) | ((c[0] & 63) << 12) | ((c[1] & 63) << 6) | (c[2] & 63); c += 3; }
    else if (u >= 0xE0 && c[0] && c[1]) { u = ((u & 15) << 12) | ((c[0] & 63) << 6) | (c[1] & 63); c += 2; }
    else if (u >= 0xC0 && c[0]) { u = ((u & 31) << 6) | (c[0] & 63); c += 1; }
    if (u >= 0x10000) { u -= 0x10000; w[k++] = 0xD800 + (u >> 10); w[k++] = 0xDC00 + (u & 1023); }
    else w[k++] = (uint16_t)u;
  }
  return w;
}
static const char *text(Model *m, V *v) {
  char b[64];
  switch (v->k) {
  case 's': return v->s;
  case 'e': snprintf(b, sizeof b, ".%s.", v->s); break;
  case 'i': snprintf(b, sizeof b, "%lld", (long long)v->i); break;
  case 'r': snprintf(b, sizeof b, "%.15g", v->r); break;
  case 't': return v->n ? text(m, v->l[0]) : 0;
  default: return 0;
  }
  return sdup(m, b, strlen(b));
}
/* writes the value as the type asks into *out (8 bytes); 1 when there is a value */
static I64 answer(Model *m, V *v, I64 type, void *out) {
  I64 zero = 0; memcpy(out, &zero, 8);
  if (!v || v->k == '$' || v->k == '*') return 0;
  if (type == sdaiADB) { memcpy(out, &v, 8); return 1; }
  if (v->k == 't' && type != sdaiAGGR) return v->n ? answer(m, v->l[0], type, out) : 0;
  switch (type) {
  case sdaiAGGR: if (v->k == 't' && v->n) v = v->l[0]; if (v->k != 'l') return 0; memcpy(out, &v, 8); return 1;
  case sdaiINSTANCE: { if (v->k != '#') return 0; Inst *in = find(m, v->i); memcpy(out, &in, 8); return in != 0; }
  case sdaiREAL: { double r = v->k == 'r' ? v->r : v->k == 'i' ? (double)v->i : 0; if (v->k != 'r' && v->k != 'i') return 0; memcpy(out, &r, 8); return 1; }
  case sdaiINTEGER: { I64 i = v->k == 'i' ? v->i : v->k == 'r' ? (I64)v->r : 0; if (v->k != 'r' && v->k != 'i') return 0; memcpy(out, &i, 8); return 1; }
  case sdaiBOOLEAN: case sdaiLOGICAL: { if (v->k != 'e') return 0; I64 b = !strcmp(v->s, "T") ? 1 : !strcmp(v->s, "F") ? 0 : 2; memcpy(out, &b, 8); return 1; }
  case sdaiENUM: { if (v->k != 'e') return 0; memcpy(out, &v->s, 8); return 1; }
  case sdaiSTRING: case sdaiUNICODE: {
    const char *s = text(m, v); if (!s) return 0;
    void *p = type == sdaiUNICODE ? unicode(m, s) : (void *)s; memcpy(out, &p, 8); return 1; }
  }
  return 0;
}
static int attrpos(const char *attrs, const char *name) {
  size_t n = strlen(name); int pos = 0;
  for (const char *a = attrs; *a; pos++) {
    const char *e = strchr(a, ','); size_t k = e ? (size_t)(e - a) : strlen(a);
    if (*a == '*') { a++; k--; }
    if (k == n && !strncasecmp(a, name, n)) return pos;
    if (!e) break;
    a = e + 1;
  }
  return -1;
}
static V *attr(Inst *in, const char *name) {
  int pos = attrpos(in->e->attrs, name);
  return pos >= 0 && pos < in->args->n ? in->args->l[pos] : 0;
}
static int refers(V *v, I64 id) {
  if (!v) return 0;
  if (v->k == '#') return v->i == id;
  if (v->k == 'l') for (int i = 0; i < v->n; i++) if (refers(v->l[i], id)) return 1;
  return 0;
}
static V *inverse(Inst *in, int which) {
  Model *m = in->m; V *v = newv(m, 'l');
  for (int i = 0; i < m->ninst; i++) {
    Inst *r = m->inst[i]; const char *names = INVERSE[which][1], *f = strstr(names, r->e->up);
    size_t n = strlen(r->e->up);
    if (!f || (f[n] != ' ' && f[n] != 0) || (f != names && f[-1] != ' ')) continue;
    if (!refers(attr(r, INVERSE[which][2]), in->id)) continue;
    V *ref = newv(m, '#'); ref->i = r->id;
    v->l = realloc(v->l, (v->n + 1) * sizeof(V *)); v->l[v->n++] = ref;
  }
  if (v->l) keep(m, v->l);
  return v;
}

I64 sdaiGetAttrBN(I64 instance, const char *attributeName, I64 valueType, void *value) {
  Inst *in = (Inst *)(intptr_t)instance; I64 zero = 0; memcpy(value, &zero, 8);
  if (!in) return 0;
  for (int i = 0; i < 5; i++)
    if (!strcasecmp(attributeName, INVERSE[i][0])) {
      V *v = inverse(in, i);
      /* asked for an instance (the site location's IsDecomposedBy), the first relation */
      return valueType == sdaiAGGR ? answer(in->m, v, valueType, value)
        : valueType == sdaiINSTANCE && v->n ? answer(in->m, v->l[0], valueType, value) : 0;
    }
  return answer(in->m, attr(in, attributeName), valueType, value);
}
I64 sdaiGetMemberCount(I64 aggregate) { V *v = (V *)(intptr_t)aggregate; return v && v->k == 'l' ? v->n : 0; }
I64 engiGetAggrElement(I64 aggregate, I64 index, I64 valueType, void *value) {
  V *v = (V *)(intptr_t)aggregate; I64 zero = 0; memcpy(value, &zero, 8);
  if (!v || v->k != 'l' || index < 0 || index >= v->n) return 0;
  return answer(v->m, v->l[index], valueType, value);
}
I64 sdaiGetEntity(I64 model, const char *entityName) { Model *m = (Model *)(intptr_t)model; return m ? (I64)(intptr_t)entity(m, entityName) : 0; }
I64 sdaiGetInstanceType(I64 instance) { Inst *in = (Inst *)(intptr_t)instance; return in ? (I64)(intptr_t)in->e : 0; }
I64 engiGetEntityName(I64 entity, I64 valueType, void **name) {
  Ent *e = (Ent *)(intptr_t)entity; *name = 0;
  if (!e) return 0;
  *name = valueType == sdaiUNICODE ? unicode(e->m, e->camel) : e->camel; return 1;
}
I64 sdaiGetEntityExtentBN(I64 model, const char *entityName) {
  Model *m = (Model *)(intptr_t)model; if (!m) return 0;
  Ent *e = entity(m, entityName); int products = !strcasecmp(entityName, "IfcProduct");
  V *v = newv(m, 'l');
  for (int i = 0; i < m->ninst; i++) {
    Inst *in = m->inst[i];
    if (in->e != e && !(products && in->e->flag == 'P')) continue;
    V *ref = newv(m, '#'); ref->i = in->id;
    v->l = realloc(v->l, (v->n + 1) * sizeof(V *)); v->l[v->n++] = ref;
  }
  if (v->l) keep(m, v->l);
  return (I64)(intptr_t)v;
}
I64 sdaiGetADBType(I64 adb) {
  V *v = (V *)(intptr_t)adb; if (v && v->k == 't') v = v->n ? v->l[0] : 0;
  if (!v) return 0;
  switch (v->k) {
  case 'r': return sdaiREAL; case 'i': return sdaiINTEGER; case 's': return sdaiUNICODE;
  case '#': return sdaiINSTANCE; case 'l': return sdaiAGGR;
  case 'e': return !strcmp(v->s, "T") || !strcmp(v->s, "F") ? sdaiBOOLEAN : sdaiENUM;
  }
  return 0;
}
I64 sdaiGetADBTypePath(I64 adb, I64 typeNameNumber, void **path) {
  V *v = (V *)(intptr_t)adb; *path = 0;
  if (!v || v->k != 't') return 0;
  *path = unicode(v->m, v->s); return 1;
}
I64 sdaiGetADBValue(I64 adb, I64 valueType, void *value) { V *v = (V *)(intptr_t)adb; if (!v) return 0;
  return answer(v->m, v, valueType == sdaiADB ? sdaiUNICODE : valueType, value); }

/* header items: 0 descriptions, 1 implementation level, 2 name, 3 time stamp, 4 authors,
 * 5 organizations, 6 preprocessor, 7 originating system, 8 authorization, 9 schemas; 0 = found */
I64 GetSPFFHeaderItem(I64 model, I64 itemIndex, I64 itemSubIndex, I64 valueType, void *value) {
  Model *m = (Model *)(intptr_t)model; I64 zero = 0; memcpy(value, &zero, 8);
  if (!m || itemIndex < 0 || itemIndex > 9 || !m->header[itemIndex]) return 1;
  V *v = m->header[itemIndex];
  if (v->k == 'l') { if (itemSubIndex >= v->n) return 1; v = v->l[itemSubIndex]; }
  else if (itemSubIndex) return 1;
  return answer(m, v, valueType, value) ? 0 : 1;
}

/* the project's unit of the given type: its prefix, its name (prefix included, "MILLIMETRE") and
 * the SI unit's name, all ANSI; answers the factor to that named unit (1 for an SI unit, the
 * conversion factor of a conversion-based unit) */
double getUnitConversionFactor(I64 model, const char *unitType, char **unitPrefix, char **unitName, char **SIUnitName) {
  Model *m = (Model *)(intptr_t)model; *unitPrefix = *unitName = *SIUnitName = 0;
  if (!m) return 1;
  for (int i = 0; i < m->ninst; i++) {
    Inst *u = m->inst[i]; V *t = attr(u, "UnitType");
    if (!t || t->k != 'e' || strcasecmp(t->s, unitType)) continue;
    if (!strcmp(u->e->up, "IFCSIUNIT")) {
      V *p = attr(u, "Prefix"), *n = attr(u, "Name"); char b[128];
      if (!n || n->k != 'e') continue;
      snprintf(b, sizeof b, "%s%s", p && p->k == 'e' ? p->s : "", n->s);
      *unitPrefix = p && p->k == 'e' ? p->s : 0; *unitName = sdup(m, b, strlen(b)); *SIUnitName = n->s;
      return 1;
    }
    if (!strcmp(u->e->up, "IFCCONVERSIONBASEDUNIT")) {
      V *n = attr(u, "Name"), *f = attr(u, "ConversionFactor"); double r = 1;
      Inst *mw = f && f->k == '#' ? find(m, f->i) : 0; V *vc = mw ? attr(mw, "ValueComponent") : 0;
      if (vc) answer(m, vc, sdaiREAL, &r);
      *unitName = n && n->k == 's' ? n->s : 0;
      return r;
    }
  }
  return 1;
}

/* ---- writing (the exporter) ---- */
static int attrcount(const char *attrs) { int n = 1; for (; *attrs; attrs++) n += *attrs == ','; return n; }
static int derived(const char *attrs, int pos) {
  for (const char *a = attrs; *a; pos--) { if (!pos) return *a == '*'; a = strchr(a, ','); if (!a) break; a++; }
  return 0;
}

/* a new empty model; the schema is named by its file (IFC2X3_TC1.exp, IFC4_ADD2.exp) */
I64 sdaiCreateModelBN(I64 repository, const char *fileName, const char *schemaName) {
  Model *m = calloc(1, sizeof(Model)); const char *base = schemaName ? strrchr(schemaName, '/') : 0;
  if (schemaName && !base) base = strrchr(schemaName, '\\');
  base = base ? base + 1 : schemaName ? schemaName : "IFC2X3";
  size_t n = strcspn(base, "_."); if (n >= sizeof m->schema) n = sizeof m->schema - 1;
  memcpy(m->schema, base, n);
  return (I64)(intptr_t)m;
}
I64 sdaiCreateInstanceBN(I64 model, const char *entityName) {
  Model *m = (Model *)(intptr_t)model; if (!m) return 0;
  Inst *in = zalloc(m, sizeof(Inst)); in->m = m; in->e = entity(m, entityName);
  in->id = m->ninst ? m->inst[m->ninst - 1]->id + 1 : 1;
  in->args = newv(m, 'l'); in->args->n = attrcount(in->e->attrs);
  in->args->l = keep(m, calloc(in->args->n, sizeof(V *)));
  for (int i = 0; i < in->args->n; i++) in->args->l[i] = newv(m, derived(in->e->attrs, i) ? '*' : '$');
  if (m->ninst == m->cinst) { m->cinst = m->cinst ? 2 * m->cinst : 64; m->inst = realloc(m->inst, m->cinst * sizeof(Inst *)); }
  m->inst[m->ninst++] = in;
  return (I64)(intptr_t)in;
}
/* the value as the callers hand it: a handle (instance, aggregate, ADB) by value, a number through
 * a pointer, text (string, enumeration, logical, unicode) as UTF-8 */
static V *put(Model *m, I64 type, const void *value) {
  V *v;
  switch (type) {
  case sdaiINSTANCE: { Inst *in = (Inst *)value; if (!in) return newv(m, '$'); v = newv(m, '#'); v->i = in->id; return v; }
  case sdaiAGGR: case sdaiADB: return value ? (V *)value : newv(m, '$');
  case sdaiINTEGER: v = newv(m, 'i'); v->i = *(const I64 *)value; return v;
  case sdaiREAL: v = newv(m, 'r'); v->r = *(const double *)value; return v;
  case sdaiENUM: case sdaiBOOLEAN: case sdaiLOGICAL: v = newv(m, 'e'); v->s = sdup(m, value, strlen(value)); return v;
  default: v = newv(m, 's'); v->s = sdup(m, value ? value : "", value ? strlen(value) : 0); return v;
  }
}
I64 sdaiPutAttrBN(I64 instance, const char *attributeName, I64 valueType, const void *value) {
  Inst *in = (Inst *)(intptr_t)instance; if (!in) return 0;
  int pos = attrpos(in->e->attrs, attributeName);
  if (pos < 0 || pos >= in->args->n || in->args->l[pos]->k == '*') return 0;
  in->args->l[pos] = put(in->m, valueType, value); return 1;
}
I64 sdaiCreateAggrBN(I64 instance, const char *attributeName) {
  Inst *in = (Inst *)(intptr_t)instance; if (!in) return 0;
  V *v = newv(in->m, 'l');
  return sdaiPutAttrBN(instance, attributeName, sdaiAGGR, v) ? (I64)(intptr_t)v : 0;
}
void sdaiAppend(I64 aggregate, I64 valueType, const void *value) {
  V *v = (V *)(intptr_t)aggregate; if (!v || v->k != 'l') return;
  V **l = keep(v->m, malloc((v->n + 1) * sizeof(V *)));
  if (v->n) memcpy(l, v->l, v->n * sizeof(V *));
  l[v->n++] = put(v->m, valueType, value); v->l = l;
}
/* an ADB made before it has a model: it takes the model it is put into; until then it keeps its own
 * memory (a stand-in leak of a few bytes per typed value) */
static Model adbs;
I64 sdaiCreateADB(I64 valueType, const void *value) {
  V *t = newv(&adbs, 't'); t->l = keep(&adbs, calloc(1, sizeof(V *))); t->n = 1; t->l[0] = put(&adbs, valueType, value);
  return (I64)(intptr_t)t;
}
void sdaiPutADBTypePath(I64 adb, I64 pathCount, const char *typeName) {
  V *t = (V *)(intptr_t)adb; if (t && t->k == 't') t->s = sdup(&adbs, typeName, strlen(typeName));
}

static void real(FILE *f, double r) {
  char b[64]; snprintf(b, sizeof b, "%.15G", r);
  char *e = strchr(b, 'E');
  if (strchr(b, '.')) fputs(b, f);
  else if (e) { fwrite(b, 1, e - b, f); fprintf(f, ".%s", e); }
  else fprintf(f, "%s.", b);
}
static void text_out(FILE *f, const char *s) {
  fputc('\'', f);
  for (const unsigned char *c = (const unsigned char *)s; *c; c++) {
    if (*c == '\'') fputs("''", f);
    else if (*c == '\\') fputs("\\\\", f);
    else if (*c < 0x80) fputc(*c, f);
    else { /* non-ASCII as \X2\ UTF-16 hex \X0\ */
      Model tmp = { 0 }; const unsigned char *e = c; while (*e >= 0x80) e++;
      char *part = sdup(&tmp, (const char *)c, e - c); uint16_t *w = unicode(&tmp, part);
      fputs("\\X2\\", f); for (; *w; w++) fprintf(f, "%04X", *w); fputs("\\X0\\", f);
      for (int i = 0; i < tmp.nmem; i++) free(tmp.mem[i]);
      free(tmp.mem); c = e - 1;
    }
  }
  fputc('\'', f);
}
static void write_value(FILE *f, V *v) {
  switch (v->k) {
  case '$': case '*': fputc(v->k, f); break;
  case 'i': fprintf(f, "%lld", (long long)v->i); break;
  case 'r': real(f, v->r); break;
  case 's': text_out(f, v->s); break;
  case 'e': fprintf(f, ".%s.", v->s); break;
  case '#': fprintf(f, "#%lld", (long long)v->i); break;
  case 't': fprintf(f, "%s(", v->s ? v->s : ""); if (v->n) write_value(f, v->l[0]); fputc(')', f); break;
  case 'l': fputc('(', f); for (int i = 0; i < v->n; i++) { if (i) fputc(',', f); write_value(f, v->l[i]); } fputc(')', f); break;
  }
}
/* writes the model as a STEP file; 0 when the file can't be written */
I64 sdaiSaveModelBN(I64 model, const char *fileName) {
  Model *m = (Model *)(intptr_t)model; FILE *f; const char *name = strrchr(fileName, '/');
  if (!m || !(f = fopen(fileName, "wb"))) return 0;
  fputs("ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION(('ViewDefinition [CoordinationView]'),'2;1');\nFILE_NAME(", f);
  text_out(f, name ? name + 1 : fileName);
  fprintf(f, ",'',(''),(''),'','','');\nFILE_SCHEMA(('%s'));\nENDSEC;\nDATA;\n", m->schema);
  for (int i = 0; i < m->ninst; i++) {
    Inst *in = m->inst[i];
    fprintf(f, "#%lld=%s", (long long)in->id, in->e->up); write_value(f, in->args); fputs(";\n", f);
  }
  fputs("ENDSEC;\nEND-ISO-10303-21;\n", f);
  return fclose(f) == 0;
}
