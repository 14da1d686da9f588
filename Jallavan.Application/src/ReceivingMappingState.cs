/*
 * Lists receiving mapping states, from mapped and unmapped to supplier, product, package and
 * evidence problems.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public enum ReceivingMappingState { MAPPED, UNMAPPED, REVIEW_REQUIRED, RETIRED_MAPPING_FOUND, SUPPLIER_INACTIVE, PRODUCT_INVALID, PACKAGE_REVIEW_REQUIRED, EVIDENCE_CONFLICT }
