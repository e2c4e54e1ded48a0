-- Solretor schema, version 1.
--
-- Part 1 is the model of MesaDbContext (src/Infrastructure/MesaDbContext.cs) as EF Core creates it
-- with UseSnakeCaseNamingConvention: snake_case tables and columns, wire-string enums as text,
-- encrypted columns as text (enc1:...), jsonb where the model says so. Part 2 adds the tables that
-- only raw SQL (Dapper) uses, the unique indexes the code relies on, and defaults for the columns
-- that raw INSERTs leave out. The migrator runs this whole file in one transaction.

-- ---------------------------------------------------------------------------------------------
-- Part 1: the EF Core model
-- ---------------------------------------------------------------------------------------------

CREATE TABLE app_user (
    id uuid NOT NULL,
    subject text NOT NULL,
    display_name text NOT NULL,
    email text,
    phone text,
    active boolean NOT NULL,
    created_at timestamp with time zone NOT NULL,
    updated_at timestamp with time zone NOT NULL,
    CONSTRAINT pk_app_user PRIMARY KEY (id)
);

CREATE TABLE installation (
    id uuid NOT NULL,
    singleton boolean NOT NULL,
    name text NOT NULL,
    created_at timestamp with time zone NOT NULL,
    fingerprint text,
    hardware_mismatch_since timestamp with time zone,
    clock_high_water timestamp with time zone,
    license_file text,
    license_id uuid,
    license_imported_at timestamp with time zone,
    renewal_token text,
    renewal_last_attempt_at timestamp with time zone,
    renewal_last_success_at timestamp with time zone,
    renewal_last_error text,
    mode text NOT NULL,
    version bigint NOT NULL,
    CONSTRAINT pk_installation PRIMARY KEY (id)
);

CREATE TABLE license_event (
    id uuid NOT NULL,
    license_id uuid,
    kind text NOT NULL,
    state text,
    detail text,
    actor_user_id uuid,
    created_at timestamp with time zone NOT NULL,
    CONSTRAINT pk_license_event PRIMARY KEY (id)
);

CREATE TABLE organization (
    id uuid NOT NULL,
    slug text NOT NULL,
    legal_name text NOT NULL,
    trade_name text NOT NULL,
    active boolean NOT NULL,
    created_at timestamp with time zone NOT NULL,
    updated_at timestamp with time zone NOT NULL,
    version bigint NOT NULL,
    CONSTRAINT pk_organization PRIMARY KEY (id)
);

CREATE TABLE ingredient (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    name text NOT NULL,
    unit text NOT NULL,
    active boolean NOT NULL,
    created_at timestamp with time zone NOT NULL,
    updated_at timestamp with time zone NOT NULL,
    version bigint NOT NULL,
    CONSTRAINT pk_ingredient PRIMARY KEY (id),
    CONSTRAINT fk_ingredient_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id)
);

CREATE TABLE menu_category (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    name text NOT NULL,
    display_order integer NOT NULL,
    active boolean NOT NULL,
    created_at timestamp with time zone NOT NULL,
    updated_at timestamp with time zone NOT NULL,
    version bigint NOT NULL,
    CONSTRAINT pk_menu_category PRIMARY KEY (id),
    CONSTRAINT fk_menu_category_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id)
);

CREATE TABLE restaurant_unit (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    slug text NOT NULL,
    name text NOT NULL,
    timezone text NOT NULL,
    currency text NOT NULL,
    service_fee_rate numeric(6,4) NOT NULL,
    production_sla_minutes integer NOT NULL,
    show_table_values boolean NOT NULL,
    kitchen_notice text NOT NULL,
    comanda_first integer,
    comanda_last integer,
    active boolean NOT NULL,
    created_at timestamp with time zone NOT NULL,
    updated_at timestamp with time zone NOT NULL,
    version bigint NOT NULL,
    CONSTRAINT pk_restaurant_unit PRIMARY KEY (id),
    CONSTRAINT fk_restaurant_unit_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id)
);

CREATE TABLE staff_credential (
    user_id uuid NOT NULL,
    organization_id uuid NOT NULL,
    login text NOT NULL,
    password_hash text NOT NULL,
    password_changed_at timestamp with time zone NOT NULL,
    last_login_at timestamp with time zone,
    failed_login_count integer NOT NULL,
    locked_until timestamp with time zone,
    CONSTRAINT pk_staff_credential PRIMARY KEY (user_id),
    CONSTRAINT fk_staff_credential_app_user_user_id FOREIGN KEY (user_id) REFERENCES app_user (id),
    CONSTRAINT fk_staff_credential_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id)
);

CREATE TABLE terminal (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    client_kind text NOT NULL,
    label text,
    created_at timestamp with time zone NOT NULL,
    last_seen_at timestamp with time zone NOT NULL,
    revoked_at timestamp with time zone,
    CONSTRAINT pk_terminal PRIMARY KEY (id),
    CONSTRAINT fk_terminal_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id)
);

CREATE TABLE product (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    menu_category_id uuid NOT NULL,
    sku text NOT NULL,
    name text NOT NULL,
    description text,
    base_price_cents bigint NOT NULL,
    kind text NOT NULL,
    default_station_code text,
    active boolean NOT NULL,
    ncm text,
    cest text,
    cfop text,
    origin smallint,
    tax_code text,
    commercial_unit text,
    created_at timestamp with time zone NOT NULL,
    updated_at timestamp with time zone NOT NULL,
    version bigint NOT NULL,
    CONSTRAINT pk_product PRIMARY KEY (id),
    CONSTRAINT fk_product_menu_category_menu_category_id FOREIGN KEY (menu_category_id) REFERENCES menu_category (id),
    CONSTRAINT fk_product_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id)
);

CREATE TABLE audit_log (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    restaurant_unit_id uuid,
    actor_user_id uuid,
    actor_subject text NOT NULL,
    action text NOT NULL,
    entity_type text NOT NULL,
    entity_id uuid,
    reason text,
    before_state jsonb,
    after_state jsonb,
    correlation_id text,
    created_at timestamp with time zone NOT NULL,
    CONSTRAINT pk_audit_log PRIMARY KEY (id),
    CONSTRAINT fk_audit_log_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_audit_log_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id)
);

CREATE TABLE bill (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    restaurant_unit_id uuid NOT NULL,
    service_session_id uuid NOT NULL,
    status text NOT NULL,
    service_fee_rate numeric(6,4) NOT NULL,
    subtotal_cents bigint NOT NULL,
    item_discount_cents bigint NOT NULL,
    bill_discount_cents bigint NOT NULL,
    surcharge_cents bigint NOT NULL,
    service_fee_cents bigint NOT NULL,
    couvert_cents bigint NOT NULL,
    total_cents bigint NOT NULL,
    paid_cents bigint NOT NULL,
    refunded_cents bigint NOT NULL,
    balance_cents bigint NOT NULL,
    couvert_attraction_id uuid,
    couvert_attraction text,
    couvert_unit_cents bigint NOT NULL,
    couvert_people integer NOT NULL,
    couvert_exempt_people integer NOT NULL,
    couvert_waived boolean NOT NULL,
    issued_at timestamp with time zone NOT NULL,
    closed_at timestamp with time zone,
    CONSTRAINT pk_bill PRIMARY KEY (id),
    CONSTRAINT fk_bill_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_bill_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id)
);

CREATE TABLE cash_register (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    restaurant_unit_id uuid NOT NULL,
    code text NOT NULL,
    name text NOT NULL,
    active boolean NOT NULL,
    created_at timestamp with time zone NOT NULL,
    version bigint NOT NULL,
    CONSTRAINT pk_cash_register PRIMARY KEY (id),
    CONSTRAINT fk_cash_register_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_cash_register_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id)
);

CREATE TABLE couvert_attraction (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    restaurant_unit_id uuid NOT NULL,
    name text NOT NULL,
    performs_on date NOT NULL,
    starts_at time without time zone NOT NULL,
    ends_at time without time zone NOT NULL,
    amount_cents bigint NOT NULL,
    active boolean NOT NULL,
    created_by_user_id uuid NOT NULL,
    created_at timestamp with time zone NOT NULL,
    updated_at timestamp with time zone NOT NULL,
    version bigint NOT NULL,
    CONSTRAINT pk_couvert_attraction PRIMARY KEY (id),
    CONSTRAINT fk_couvert_attraction_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_couvert_attraction_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id)
);

CREATE TABLE couvert_settings (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    restaurant_unit_id uuid NOT NULL,
    enabled boolean NOT NULL,
    default_amount_cents bigint NOT NULL,
    basis text NOT NULL,
    default_starts_at time without time zone NOT NULL,
    default_ends_at time without time zone NOT NULL,
    exempt_after time without time zone,
    exempt_children_max_age integer,
    waiter_may_exempt boolean NOT NULL,
    payout_mode text NOT NULL,
    payout_rate numeric(6,4),
    print_notice boolean NOT NULL,
    updated_at timestamp with time zone NOT NULL,
    version bigint NOT NULL,
    CONSTRAINT pk_couvert_settings PRIMARY KEY (id),
    CONSTRAINT fk_couvert_settings_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_couvert_settings_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id)
);

CREATE TABLE fiscal_certificate (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    restaurant_unit_id uuid NOT NULL,
    subject_name text NOT NULL,
    subject_cnpj text NOT NULL,
    thumbprint text NOT NULL,
    protected_pfx bytea NOT NULL,
    protected_password bytea NOT NULL,
    not_before timestamp with time zone NOT NULL,
    not_after timestamp with time zone NOT NULL,
    created_at timestamp with time zone NOT NULL,
    updated_at timestamp with time zone NOT NULL,
    version bigint NOT NULL,
    CONSTRAINT pk_fiscal_certificate PRIMARY KEY (id),
    CONSTRAINT fk_fiscal_certificate_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_fiscal_certificate_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id)
);

CREATE TABLE fiscal_profile (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    restaurant_unit_id uuid NOT NULL,
    cnpj text NOT NULL,
    state_registration text NOT NULL,
    city_registration text,
    legal_name text NOT NULL,
    trade_name text,
    street text NOT NULL,
    street_number text NOT NULL,
    complement text,
    district text NOT NULL,
    city_code text NOT NULL,
    city_name text NOT NULL,
    state_code text NOT NULL,
    postal_code text NOT NULL,
    tax_regime smallint NOT NULL,
    environment text NOT NULL,
    series integer NOT NULL,
    next_number bigint NOT NULL,
    default_ncm text NOT NULL,
    default_cfop text NOT NULL,
    default_tax_code text NOT NULL,
    default_commercial_unit text NOT NULL,
    csc_id text,
    csc_token text,
    enabled boolean NOT NULL,
    issuer text NOT NULL,
    default_origin smallint NOT NULL,
    created_at timestamp with time zone NOT NULL,
    updated_at timestamp with time zone NOT NULL,
    version bigint NOT NULL,
    CONSTRAINT pk_fiscal_profile PRIMARY KEY (id),
    CONSTRAINT fk_fiscal_profile_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_fiscal_profile_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id)
);

CREATE TABLE floor_level (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    restaurant_unit_id uuid NOT NULL,
    name text NOT NULL,
    display_order integer NOT NULL,
    active boolean NOT NULL,
    created_at timestamp with time zone NOT NULL,
    updated_at timestamp with time zone NOT NULL,
    version bigint NOT NULL,
    CONSTRAINT pk_floor_level PRIMARY KEY (id),
    CONSTRAINT fk_floor_level_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_floor_level_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id)
);

CREATE TABLE floor_plan (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    restaurant_unit_id uuid NOT NULL,
    draft jsonb,
    draft_saved_at timestamp with time zone,
    draft_saved_by_user_id uuid,
    published_at timestamp with time zone,
    published_by_user_id uuid,
    version bigint NOT NULL,
    structures jsonb NOT NULL,
    CONSTRAINT pk_floor_plan PRIMARY KEY (id),
    CONSTRAINT fk_floor_plan_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_floor_plan_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id)
);

CREATE TABLE membership (
    id uuid NOT NULL,
    user_id uuid NOT NULL,
    organization_id uuid NOT NULL,
    restaurant_unit_id uuid,
    role_code text NOT NULL,
    active boolean NOT NULL,
    created_at timestamp with time zone NOT NULL,
    expires_at timestamp with time zone,
    CONSTRAINT pk_membership PRIMARY KEY (id),
    CONSTRAINT fk_membership_app_user_user_id FOREIGN KEY (user_id) REFERENCES app_user (id),
    CONSTRAINT fk_membership_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_membership_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id)
);

CREATE TABLE outbox_event (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    restaurant_unit_id uuid,
    aggregate_type text NOT NULL,
    aggregate_id uuid NOT NULL,
    event_type text NOT NULL,
    payload jsonb NOT NULL,
    correlation_id text,
    created_at timestamp with time zone NOT NULL,
    published_at timestamp with time zone,
    attempts integer NOT NULL,
    CONSTRAINT pk_outbox_event PRIMARY KEY (id),
    CONSTRAINT fk_outbox_event_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_outbox_event_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id)
);

CREATE TABLE payment_category (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    restaurant_unit_id uuid NOT NULL,
    name text NOT NULL,
    method text NOT NULL,
    system boolean NOT NULL,
    active boolean NOT NULL,
    display_order integer NOT NULL,
    acquirer_cnpj text,
    created_at timestamp with time zone NOT NULL,
    updated_at timestamp with time zone NOT NULL,
    CONSTRAINT pk_payment_category PRIMARY KEY (id),
    CONSTRAINT fk_payment_category_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_payment_category_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id)
);

CREATE TABLE payment_settings (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    restaurant_unit_id uuid NOT NULL,
    pix_key text,
    pix_merchant_name text,
    pix_merchant_city text,
    updated_at timestamp with time zone NOT NULL,
    CONSTRAINT pk_payment_settings PRIMARY KEY (id),
    CONSTRAINT fk_payment_settings_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_payment_settings_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id)
);

CREATE TABLE print_agent (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    restaurant_unit_id uuid NOT NULL,
    name text NOT NULL,
    token_hash text NOT NULL,
    created_at timestamp with time zone NOT NULL,
    last_seen_at timestamp with time zone,
    revoked_at timestamp with time zone,
    version bigint NOT NULL,
    CONSTRAINT pk_print_agent PRIMARY KEY (id),
    CONSTRAINT fk_print_agent_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_print_agent_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id)
);

CREATE TABLE print_agent_pairing (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    restaurant_unit_id uuid NOT NULL,
    code_hash text NOT NULL,
    created_at timestamp with time zone NOT NULL,
    expires_at timestamp with time zone NOT NULL,
    used_at timestamp with time zone,
    agent_id uuid,
    version bigint NOT NULL,
    CONSTRAINT pk_print_agent_pairing PRIMARY KEY (id),
    CONSTRAINT fk_print_agent_pairing_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_print_agent_pairing_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id)
);

CREATE TABLE production_station (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    restaurant_unit_id uuid NOT NULL,
    code text NOT NULL,
    name text NOT NULL,
    display_order integer NOT NULL,
    active boolean NOT NULL,
    created_at timestamp with time zone NOT NULL,
    updated_at timestamp with time zone NOT NULL,
    version bigint NOT NULL,
    CONSTRAINT pk_production_station PRIMARY KEY (id),
    CONSTRAINT fk_production_station_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_production_station_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id)
);

CREATE TABLE public_menu_setting (
    restaurant_unit_id uuid NOT NULL,
    organization_id uuid NOT NULL,
    enabled boolean NOT NULL,
    url text,
    content_hash text,
    published_at timestamp with time zone,
    last_attempt_at timestamp with time zone,
    last_error text,
    version bigint NOT NULL,
    CONSTRAINT pk_public_menu_setting PRIMARY KEY (restaurant_unit_id),
    CONSTRAINT fk_public_menu_setting_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_public_menu_setting_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id)
);

CREATE TABLE service_session (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    restaurant_unit_id uuid NOT NULL,
    code bigint NOT NULL,
    kind text NOT NULL,
    status text NOT NULL,
    guest_count integer NOT NULL,
    notes text,
    opened_by_user_id uuid NOT NULL,
    waiter_user_id uuid NOT NULL,
    opened_at timestamp with time zone NOT NULL,
    closed_by_user_id uuid,
    closed_at timestamp with time zone,
    reopened_at timestamp with time zone,
    version bigint NOT NULL,
    CONSTRAINT pk_service_session PRIMARY KEY (id),
    CONSTRAINT fk_service_session_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_service_session_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id)
);

CREATE TABLE stock_movement (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    restaurant_unit_id uuid NOT NULL,
    ingredient_id uuid NOT NULL,
    kind text NOT NULL,
    quantity numeric(14,3) NOT NULL,
    cost_cents bigint,
    order_item_id uuid,
    reason text,
    created_by_user_id uuid NOT NULL,
    created_at timestamp with time zone NOT NULL,
    CONSTRAINT pk_stock_movement PRIMARY KEY (id),
    CONSTRAINT fk_stock_movement_ingredient_ingredient_id FOREIGN KEY (ingredient_id) REFERENCES ingredient (id),
    CONSTRAINT fk_stock_movement_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_stock_movement_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id)
);

CREATE TABLE stock_setting (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    restaurant_unit_id uuid NOT NULL,
    ingredient_id uuid NOT NULL,
    minimum_quantity numeric(14,3) NOT NULL,
    version bigint NOT NULL,
    CONSTRAINT pk_stock_setting PRIMARY KEY (id),
    CONSTRAINT fk_stock_setting_ingredient_ingredient_id FOREIGN KEY (ingredient_id) REFERENCES ingredient (id),
    CONSTRAINT fk_stock_setting_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_stock_setting_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id)
);

CREATE TABLE staff_session (
    id uuid NOT NULL,
    user_id uuid NOT NULL,
    organization_id uuid NOT NULL,
    terminal_id uuid,
    token_hash text NOT NULL,
    client_kind text NOT NULL,
    client_label text,
    remote_address text,
    created_at timestamp with time zone NOT NULL,
    expires_at timestamp with time zone NOT NULL,
    revoked_at timestamp with time zone,
    revoked_reason text,
    CONSTRAINT pk_staff_session PRIMARY KEY (id),
    CONSTRAINT fk_staff_session_app_user_user_id FOREIGN KEY (user_id) REFERENCES app_user (id),
    CONSTRAINT fk_staff_session_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_staff_session_terminal_terminal_id FOREIGN KEY (terminal_id) REFERENCES terminal (id)
);

CREATE TABLE modifier_group (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    product_id uuid NOT NULL,
    name text NOT NULL,
    min_select integer NOT NULL,
    max_select integer NOT NULL,
    required boolean NOT NULL,
    display_order integer NOT NULL,
    version bigint NOT NULL,
    CONSTRAINT pk_modifier_group PRIMARY KEY (id),
    CONSTRAINT fk_modifier_group_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_modifier_group_product_product_id FOREIGN KEY (product_id) REFERENCES product (id)
);

CREATE TABLE product_availability_window (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    product_id uuid NOT NULL,
    day_of_week smallint NOT NULL,
    starts_at time without time zone NOT NULL,
    ends_at time without time zone NOT NULL,
    CONSTRAINT pk_product_availability_window PRIMARY KEY (id),
    CONSTRAINT fk_product_availability_window_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_product_availability_window_product_product_id FOREIGN KEY (product_id) REFERENCES product (id)
);

CREATE TABLE product_ingredient (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    product_id uuid NOT NULL,
    ingredient_id uuid NOT NULL,
    quantity numeric(12,3) NOT NULL,
    CONSTRAINT pk_product_ingredient PRIMARY KEY (id),
    CONSTRAINT fk_product_ingredient_ingredient_ingredient_id FOREIGN KEY (ingredient_id) REFERENCES ingredient (id),
    CONSTRAINT fk_product_ingredient_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_product_ingredient_product_product_id FOREIGN KEY (product_id) REFERENCES product (id)
);

CREATE TABLE product_variation (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    product_id uuid NOT NULL,
    name text NOT NULL,
    price_delta_cents bigint NOT NULL,
    display_order integer NOT NULL,
    active boolean NOT NULL,
    version bigint NOT NULL,
    CONSTRAINT pk_product_variation PRIMARY KEY (id),
    CONSTRAINT fk_product_variation_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_product_variation_product_product_id FOREIGN KEY (product_id) REFERENCES product (id)
);

CREATE TABLE bill_adjustment (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    bill_id uuid NOT NULL,
    kind text NOT NULL,
    amount_cents bigint NOT NULL,
    rate numeric(6,4),
    reason text NOT NULL,
    created_by_user_id uuid NOT NULL,
    created_at timestamp with time zone NOT NULL,
    CONSTRAINT pk_bill_adjustment PRIMARY KEY (id),
    CONSTRAINT fk_bill_adjustment_bill_bill_id FOREIGN KEY (bill_id) REFERENCES bill (id),
    CONSTRAINT fk_bill_adjustment_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id)
);

CREATE TABLE bill_line (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    bill_id uuid NOT NULL,
    order_item_id uuid NOT NULL,
    tab_id uuid,
    product_id uuid NOT NULL,
    description text NOT NULL,
    quantity integer NOT NULL,
    unit_price_cents bigint NOT NULL,
    discount_cents bigint NOT NULL,
    total_cents bigint NOT NULL,
    created_at timestamp with time zone NOT NULL,
    CONSTRAINT pk_bill_line PRIMARY KEY (id),
    CONSTRAINT fk_bill_line_bill_bill_id FOREIGN KEY (bill_id) REFERENCES bill (id),
    CONSTRAINT fk_bill_line_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_bill_line_product_product_id FOREIGN KEY (product_id) REFERENCES product (id)
);

CREATE TABLE bill_split_part (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    bill_id uuid NOT NULL,
    method text NOT NULL,
    label text NOT NULL,
    tab_id uuid,
    amount_cents bigint NOT NULL,
    settled boolean NOT NULL,
    created_at timestamp with time zone NOT NULL,
    CONSTRAINT pk_bill_split_part PRIMARY KEY (id),
    CONSTRAINT fk_bill_split_part_bill_bill_id FOREIGN KEY (bill_id) REFERENCES bill (id),
    CONSTRAINT fk_bill_split_part_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id)
);

CREATE TABLE fiscal_document (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    restaurant_unit_id uuid NOT NULL,
    bill_id uuid NOT NULL,
    model text NOT NULL,
    series integer NOT NULL,
    number bigint NOT NULL,
    status text NOT NULL,
    environment text NOT NULL,
    payload jsonb NOT NULL,
    access_key text,
    protocol text,
    qr_code text,
    xml text,
    authorized_at timestamp with time zone,
    cancelled_at timestamp with time zone,
    cancel_reason text,
    attempts integer NOT NULL,
    last_error text,
    created_at timestamp with time zone NOT NULL,
    version bigint NOT NULL,
    CONSTRAINT pk_fiscal_document PRIMARY KEY (id),
    CONSTRAINT fk_fiscal_document_bill_bill_id FOREIGN KEY (bill_id) REFERENCES bill (id),
    CONSTRAINT fk_fiscal_document_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_fiscal_document_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id)
);

CREATE TABLE cash_session (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    restaurant_unit_id uuid NOT NULL,
    cash_register_id uuid NOT NULL,
    status text NOT NULL,
    opening_balance_cents bigint NOT NULL,
    expected_balance_cents bigint,
    counted_balance_cents bigint,
    difference_cents bigint,
    opened_by_user_id uuid NOT NULL,
    opened_at timestamp with time zone NOT NULL,
    closed_by_user_id uuid,
    closed_at timestamp with time zone,
    notes text,
    version bigint NOT NULL,
    CONSTRAINT pk_cash_session PRIMARY KEY (id),
    CONSTRAINT fk_cash_session_cash_register_cash_register_id FOREIGN KEY (cash_register_id) REFERENCES cash_register (id),
    CONSTRAINT fk_cash_session_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_cash_session_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id)
);

CREATE TABLE print_job (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    restaurant_unit_id uuid NOT NULL,
    printer_id uuid,
    station_code text,
    cash_register_id uuid,
    document_type text NOT NULL,
    reference_type text NOT NULL,
    reference_id uuid NOT NULL,
    payload jsonb NOT NULL,
    status text NOT NULL,
    attempts integer NOT NULL,
    claimed_at timestamp with time zone,
    claimed_by text,
    completed_at timestamp with time zone,
    last_error text,
    created_at timestamp with time zone NOT NULL,
    version bigint NOT NULL,
    CONSTRAINT pk_print_job PRIMARY KEY (id),
    CONSTRAINT fk_print_job_cash_register_cash_register_id FOREIGN KEY (cash_register_id) REFERENCES cash_register (id),
    CONSTRAINT fk_print_job_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_print_job_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id)
);

CREATE TABLE printer (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    restaurant_unit_id uuid NOT NULL,
    code text NOT NULL,
    name text NOT NULL,
    station_code text,
    kind text NOT NULL,
    connection jsonb NOT NULL,
    agent_id uuid,
    cash_register_id uuid,
    active boolean NOT NULL,
    created_at timestamp with time zone NOT NULL,
    version bigint NOT NULL,
    CONSTRAINT pk_printer PRIMARY KEY (id),
    CONSTRAINT fk_printer_cash_register_cash_register_id FOREIGN KEY (cash_register_id) REFERENCES cash_register (id),
    CONSTRAINT fk_printer_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_printer_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id)
);

CREATE TABLE area (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    restaurant_unit_id uuid NOT NULL,
    name text NOT NULL,
    floor_level_id uuid,
    display_order integer NOT NULL,
    active boolean NOT NULL,
    created_at timestamp with time zone NOT NULL,
    updated_at timestamp with time zone NOT NULL,
    version bigint NOT NULL,
    CONSTRAINT pk_area PRIMARY KEY (id),
    CONSTRAINT fk_area_floor_level_floor_level_id FOREIGN KEY (floor_level_id) REFERENCES floor_level (id),
    CONSTRAINT fk_area_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_area_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id)
);

CREATE TABLE product_unit_setting (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    product_id uuid NOT NULL,
    restaurant_unit_id uuid NOT NULL,
    price_cents bigint,
    available boolean NOT NULL,
    production_station_id uuid,
    version bigint NOT NULL,
    CONSTRAINT pk_product_unit_setting PRIMARY KEY (id),
    CONSTRAINT fk_product_unit_setting_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_product_unit_setting_product_product_id FOREIGN KEY (product_id) REFERENCES product (id),
    CONSTRAINT fk_product_unit_setting_production_station_production_station_ FOREIGN KEY (production_station_id) REFERENCES production_station (id),
    CONSTRAINT fk_product_unit_setting_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id)
);

CREATE TABLE tab (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    service_session_id uuid NOT NULL,
    kind text NOT NULL,
    status text NOT NULL,
    card_number integer,
    label text NOT NULL,
    customer_name text,
    customer_phone text,
    customer_document text,
    restaurant_unit_id uuid,
    created_at timestamp with time zone NOT NULL,
    closed_at timestamp with time zone,
    version bigint NOT NULL,
    CONSTRAINT pk_tab PRIMARY KEY (id),
    CONSTRAINT fk_tab_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_tab_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id),
    CONSTRAINT fk_tab_service_session_service_session_id FOREIGN KEY (service_session_id) REFERENCES service_session (id) ON DELETE CASCADE
);

CREATE TABLE modifier_option (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    modifier_group_id uuid NOT NULL,
    name text NOT NULL,
    price_delta_cents bigint NOT NULL,
    display_order integer NOT NULL,
    active boolean NOT NULL,
    version bigint NOT NULL,
    CONSTRAINT pk_modifier_option PRIMARY KEY (id),
    CONSTRAINT fk_modifier_option_modifier_group_modifier_group_id FOREIGN KEY (modifier_group_id) REFERENCES modifier_group (id),
    CONSTRAINT fk_modifier_option_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id)
);

CREATE TABLE bill_split_part_line (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    bill_split_part_id uuid NOT NULL,
    bill_line_id uuid NOT NULL,
    CONSTRAINT pk_bill_split_part_line PRIMARY KEY (id),
    CONSTRAINT fk_bill_split_part_line_bill_line_bill_line_id FOREIGN KEY (bill_line_id) REFERENCES bill_line (id) ON DELETE CASCADE,
    CONSTRAINT fk_bill_split_part_line_bill_split_part_bill_split_part_id FOREIGN KEY (bill_split_part_id) REFERENCES bill_split_part (id) ON DELETE CASCADE,
    CONSTRAINT fk_bill_split_part_line_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id)
);

CREATE TABLE cash_session_count (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    cash_session_id uuid NOT NULL,
    method text NOT NULL,
    payment_category_id uuid,
    expected_cents bigint NOT NULL,
    counted_cents bigint NOT NULL,
    difference_cents bigint NOT NULL,
    CONSTRAINT pk_cash_session_count PRIMARY KEY (id),
    CONSTRAINT fk_cash_session_count_cash_session_cash_session_id FOREIGN KEY (cash_session_id) REFERENCES cash_session (id),
    CONSTRAINT fk_cash_session_count_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_cash_session_count_payment_category_payment_category_id FOREIGN KEY (payment_category_id) REFERENCES payment_category (id)
);

CREATE TABLE couvert_entry (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    restaurant_unit_id uuid NOT NULL,
    kind text NOT NULL,
    amount_cents bigint NOT NULL,
    attraction_id uuid,
    performs_on date,
    attraction text NOT NULL,
    bill_id uuid,
    service_session_id uuid,
    cash_session_id uuid,
    from_drawer boolean NOT NULL,
    reason text,
    created_by_user_id uuid NOT NULL,
    created_at timestamp with time zone NOT NULL,
    CONSTRAINT pk_couvert_entry PRIMARY KEY (id),
    CONSTRAINT fk_couvert_entry_bill_bill_id FOREIGN KEY (bill_id) REFERENCES bill (id),
    CONSTRAINT fk_couvert_entry_cash_session_cash_session_id FOREIGN KEY (cash_session_id) REFERENCES cash_session (id),
    CONSTRAINT fk_couvert_entry_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_couvert_entry_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id)
);

CREATE TABLE payment_charge (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    restaurant_unit_id uuid NOT NULL,
    bill_id uuid NOT NULL,
    bill_split_part_id uuid,
    cash_session_id uuid,
    payment_category_id uuid NOT NULL,
    provider text NOT NULL,
    method text NOT NULL,
    status text NOT NULL,
    amount_cents bigint NOT NULL,
    reference text NOT NULL,
    provider_reference text,
    qr_payload text,
    authorization_code text,
    nsu text,
    card_brand text,
    detail text,
    terminal_device text,
    expires_at timestamp with time zone,
    cancel_requested_at timestamp with time zone,
    completed_at timestamp with time zone,
    created_by_user_id uuid NOT NULL,
    created_at timestamp with time zone NOT NULL,
    updated_at timestamp with time zone NOT NULL,
    CONSTRAINT pk_payment_charge PRIMARY KEY (id),
    CONSTRAINT fk_payment_charge_bill_bill_id FOREIGN KEY (bill_id) REFERENCES bill (id),
    CONSTRAINT fk_payment_charge_bill_split_part_bill_split_part_id FOREIGN KEY (bill_split_part_id) REFERENCES bill_split_part (id),
    CONSTRAINT fk_payment_charge_cash_session_cash_session_id FOREIGN KEY (cash_session_id) REFERENCES cash_session (id),
    CONSTRAINT fk_payment_charge_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_payment_charge_payment_category_payment_category_id FOREIGN KEY (payment_category_id) REFERENCES payment_category (id),
    CONSTRAINT fk_payment_charge_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id)
);

CREATE TABLE couvert_settings_area (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    couvert_settings_id uuid NOT NULL,
    area_id uuid NOT NULL,
    CONSTRAINT pk_couvert_settings_area PRIMARY KEY (id),
    CONSTRAINT fk_couvert_settings_area_area_area_id FOREIGN KEY (area_id) REFERENCES area (id),
    CONSTRAINT fk_couvert_settings_area_couvert_settings_couvert_settings_id FOREIGN KEY (couvert_settings_id) REFERENCES couvert_settings (id) ON DELETE CASCADE,
    CONSTRAINT fk_couvert_settings_area_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id)
);

CREATE TABLE restaurant_table (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    restaurant_unit_id uuid NOT NULL,
    area_id uuid NOT NULL,
    code text NOT NULL,
    label text NOT NULL,
    seats integer NOT NULL,
    display_order integer NOT NULL,
    active boolean NOT NULL,
    pos_x integer,
    pos_y integer,
    width integer,
    height integer,
    shape text,
    rotation integer NOT NULL,
    section text,
    cleaning_since timestamp with time zone,
    cleaning_session_id uuid,
    created_at timestamp with time zone NOT NULL,
    updated_at timestamp with time zone NOT NULL,
    version bigint NOT NULL,
    CONSTRAINT pk_restaurant_table PRIMARY KEY (id),
    CONSTRAINT fk_restaurant_table_area_area_id FOREIGN KEY (area_id) REFERENCES area (id),
    CONSTRAINT fk_restaurant_table_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_restaurant_table_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id)
);

CREATE TABLE customer_order (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    restaurant_unit_id uuid NOT NULL,
    service_session_id uuid NOT NULL,
    tab_id uuid,
    number bigint NOT NULL,
    status text NOT NULL,
    notes text,
    created_by_user_id uuid NOT NULL,
    created_at timestamp with time zone NOT NULL,
    submitted_at timestamp with time zone,
    cancelled_at timestamp with time zone,
    cancel_reason text,
    CONSTRAINT pk_customer_order PRIMARY KEY (id),
    CONSTRAINT fk_customer_order_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_customer_order_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id),
    CONSTRAINT fk_customer_order_service_session_service_session_id FOREIGN KEY (service_session_id) REFERENCES service_session (id) ON DELETE CASCADE,
    CONSTRAINT fk_customer_order_tab_tab_id FOREIGN KEY (tab_id) REFERENCES tab (id)
);

CREATE TABLE payment (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    restaurant_unit_id uuid NOT NULL,
    bill_id uuid NOT NULL,
    bill_split_part_id uuid,
    cash_session_id uuid,
    payment_category_id uuid,
    payment_charge_id uuid,
    method text NOT NULL,
    status text NOT NULL,
    amount_cents bigint NOT NULL,
    refunded_cents bigint NOT NULL,
    tendered_cents bigint,
    change_cents bigint NOT NULL,
    reference text,
    reason text,
    card_brand text,
    authorization_code text,
    nsu text,
    acquirer_cnpj text,
    terminal_id text,
    integrated boolean NOT NULL,
    created_by_user_id uuid NOT NULL,
    created_at timestamp with time zone NOT NULL,
    voided_at timestamp with time zone,
    CONSTRAINT pk_payment PRIMARY KEY (id),
    CONSTRAINT fk_payment_bill_bill_id FOREIGN KEY (bill_id) REFERENCES bill (id),
    CONSTRAINT fk_payment_bill_split_part_bill_split_part_id FOREIGN KEY (bill_split_part_id) REFERENCES bill_split_part (id),
    CONSTRAINT fk_payment_cash_session_cash_session_id FOREIGN KEY (cash_session_id) REFERENCES cash_session (id),
    CONSTRAINT fk_payment_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_payment_payment_category_payment_category_id FOREIGN KEY (payment_category_id) REFERENCES payment_category (id),
    CONSTRAINT fk_payment_payment_charge_payment_charge_id FOREIGN KEY (payment_charge_id) REFERENCES payment_charge (id),
    CONSTRAINT fk_payment_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id)
);

CREATE TABLE service_session_table (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    service_session_id uuid NOT NULL,
    restaurant_table_id uuid NOT NULL,
    joined_at timestamp with time zone NOT NULL,
    released_at timestamp with time zone,
    CONSTRAINT pk_service_session_table PRIMARY KEY (id),
    CONSTRAINT fk_service_session_table_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_service_session_table_restaurant_table_restaurant_table_id FOREIGN KEY (restaurant_table_id) REFERENCES restaurant_table (id) ON DELETE CASCADE,
    CONSTRAINT fk_service_session_table_service_session_service_session_id FOREIGN KEY (service_session_id) REFERENCES service_session (id) ON DELETE CASCADE
);

CREATE TABLE order_item (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    restaurant_unit_id uuid NOT NULL,
    order_id uuid NOT NULL,
    tab_id uuid,
    product_id uuid NOT NULL,
    product_variation_id uuid,
    product_name text NOT NULL,
    variation_name text,
    production_station_id uuid,
    quantity integer NOT NULL,
    unit_price_cents bigint NOT NULL,
    modifiers_price_cents bigint NOT NULL,
    total_price_cents bigint NOT NULL,
    status text NOT NULL,
    notes text,
    created_at timestamp with time zone NOT NULL,
    submitted_at timestamp with time zone,
    preparation_started_at timestamp with time zone,
    ready_at timestamp with time zone,
    delivered_at timestamp with time zone,
    cancelled_at timestamp with time zone,
    cancel_reason text,
    CONSTRAINT pk_order_item PRIMARY KEY (id),
    CONSTRAINT fk_order_item_customer_order_order_id FOREIGN KEY (order_id) REFERENCES customer_order (id) ON DELETE CASCADE,
    CONSTRAINT fk_order_item_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_order_item_product_product_id FOREIGN KEY (product_id) REFERENCES product (id),
    CONSTRAINT fk_order_item_production_station_production_station_id FOREIGN KEY (production_station_id) REFERENCES production_station (id),
    CONSTRAINT fk_order_item_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id),
    CONSTRAINT fk_order_item_tab_tab_id FOREIGN KEY (tab_id) REFERENCES tab (id)
);

CREATE TABLE production_ticket (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    restaurant_unit_id uuid NOT NULL,
    production_station_id uuid NOT NULL,
    order_id uuid NOT NULL,
    status text NOT NULL,
    created_at timestamp with time zone NOT NULL,
    started_at timestamp with time zone,
    completed_at timestamp with time zone,
    version bigint NOT NULL,
    CONSTRAINT pk_production_ticket PRIMARY KEY (id),
    CONSTRAINT fk_production_ticket_customer_order_order_id FOREIGN KEY (order_id) REFERENCES customer_order (id) ON DELETE CASCADE,
    CONSTRAINT fk_production_ticket_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_production_ticket_production_station_production_station_id FOREIGN KEY (production_station_id) REFERENCES production_station (id),
    CONSTRAINT fk_production_ticket_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id)
);

CREATE TABLE cash_movement (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    cash_session_id uuid NOT NULL,
    kind text NOT NULL,
    amount_cents bigint NOT NULL,
    payment_id uuid,
    reason text,
    created_by_user_id uuid NOT NULL,
    created_at timestamp with time zone NOT NULL,
    CONSTRAINT pk_cash_movement PRIMARY KEY (id),
    CONSTRAINT fk_cash_movement_cash_session_cash_session_id FOREIGN KEY (cash_session_id) REFERENCES cash_session (id),
    CONSTRAINT fk_cash_movement_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_cash_movement_payment_payment_id FOREIGN KEY (payment_id) REFERENCES payment (id)
);

CREATE TABLE payment_refund (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    payment_id uuid NOT NULL,
    amount_cents bigint NOT NULL,
    reason text NOT NULL,
    created_by_user_id uuid NOT NULL,
    created_at timestamp with time zone NOT NULL,
    CONSTRAINT pk_payment_refund PRIMARY KEY (id),
    CONSTRAINT fk_payment_refund_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_payment_refund_payment_payment_id FOREIGN KEY (payment_id) REFERENCES payment (id)
);

CREATE TABLE service_fee_entry (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    restaurant_unit_id uuid NOT NULL,
    waiter_user_id uuid NOT NULL,
    kind text NOT NULL,
    amount_cents bigint NOT NULL,
    cash_session_id uuid,
    payment_id uuid,
    bill_id uuid,
    service_session_id uuid,
    from_drawer boolean NOT NULL,
    reason text,
    created_by_user_id uuid NOT NULL,
    created_at timestamp with time zone NOT NULL,
    CONSTRAINT pk_service_fee_entry PRIMARY KEY (id),
    CONSTRAINT fk_service_fee_entry_bill_bill_id FOREIGN KEY (bill_id) REFERENCES bill (id),
    CONSTRAINT fk_service_fee_entry_cash_session_cash_session_id FOREIGN KEY (cash_session_id) REFERENCES cash_session (id),
    CONSTRAINT fk_service_fee_entry_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_service_fee_entry_payment_payment_id FOREIGN KEY (payment_id) REFERENCES payment (id),
    CONSTRAINT fk_service_fee_entry_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id)
);

CREATE TABLE order_item_modifier (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    order_item_id uuid NOT NULL,
    modifier_option_id uuid NOT NULL,
    group_name text NOT NULL,
    option_name text NOT NULL,
    price_delta_cents bigint NOT NULL,
    CONSTRAINT pk_order_item_modifier PRIMARY KEY (id),
    CONSTRAINT fk_order_item_modifier_order_item_order_item_id FOREIGN KEY (order_item_id) REFERENCES order_item (id) ON DELETE CASCADE,
    CONSTRAINT fk_order_item_modifier_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id)
);

CREATE TABLE production_ticket_item (
    id uuid NOT NULL,
    organization_id uuid NOT NULL,
    production_ticket_id uuid NOT NULL,
    order_item_id uuid NOT NULL,
    CONSTRAINT pk_production_ticket_item PRIMARY KEY (id),
    CONSTRAINT fk_production_ticket_item_order_item_order_item_id FOREIGN KEY (order_item_id) REFERENCES order_item (id) ON DELETE CASCADE,
    CONSTRAINT fk_production_ticket_item_organization_organization_id FOREIGN KEY (organization_id) REFERENCES organization (id),
    CONSTRAINT fk_production_ticket_item_production_ticket_production_ticket_ FOREIGN KEY (production_ticket_id) REFERENCES production_ticket (id) ON DELETE CASCADE
);

CREATE INDEX ix_area_floor_level_id ON area (floor_level_id);

CREATE INDEX ix_area_organization_id ON area (organization_id);

CREATE INDEX ix_area_restaurant_unit_id ON area (restaurant_unit_id);

CREATE INDEX ix_audit_log_organization_id ON audit_log (organization_id);

CREATE INDEX ix_audit_log_restaurant_unit_id ON audit_log (restaurant_unit_id);

CREATE INDEX ix_bill_organization_id ON bill (organization_id);

CREATE INDEX ix_bill_restaurant_unit_id ON bill (restaurant_unit_id);

CREATE INDEX ix_bill_adjustment_bill_id ON bill_adjustment (bill_id);

CREATE INDEX ix_bill_adjustment_organization_id ON bill_adjustment (organization_id);

CREATE INDEX ix_bill_line_bill_id ON bill_line (bill_id);

CREATE INDEX ix_bill_line_organization_id ON bill_line (organization_id);

CREATE INDEX ix_bill_line_product_id ON bill_line (product_id);

CREATE INDEX ix_bill_split_part_bill_id ON bill_split_part (bill_id);

CREATE INDEX ix_bill_split_part_organization_id ON bill_split_part (organization_id);

CREATE INDEX ix_bill_split_part_line_bill_line_id ON bill_split_part_line (bill_line_id);

CREATE INDEX ix_bill_split_part_line_bill_split_part_id ON bill_split_part_line (bill_split_part_id);

CREATE INDEX ix_bill_split_part_line_organization_id ON bill_split_part_line (organization_id);

CREATE INDEX ix_cash_movement_cash_session_id ON cash_movement (cash_session_id);

CREATE INDEX ix_cash_movement_organization_id ON cash_movement (organization_id);

CREATE INDEX ix_cash_movement_payment_id ON cash_movement (payment_id);

CREATE INDEX ix_cash_register_organization_id ON cash_register (organization_id);

CREATE INDEX ix_cash_register_restaurant_unit_id ON cash_register (restaurant_unit_id);

CREATE INDEX ix_cash_session_cash_register_id ON cash_session (cash_register_id);

CREATE INDEX ix_cash_session_organization_id ON cash_session (organization_id);

CREATE INDEX ix_cash_session_restaurant_unit_id ON cash_session (restaurant_unit_id);

CREATE INDEX ix_cash_session_count_cash_session_id ON cash_session_count (cash_session_id);

CREATE INDEX ix_cash_session_count_organization_id ON cash_session_count (organization_id);

CREATE INDEX ix_cash_session_count_payment_category_id ON cash_session_count (payment_category_id);

CREATE INDEX ix_couvert_attraction_organization_id ON couvert_attraction (organization_id);

CREATE INDEX ix_couvert_attraction_restaurant_unit_id ON couvert_attraction (restaurant_unit_id);

CREATE INDEX ix_couvert_entry_bill_id ON couvert_entry (bill_id);

CREATE INDEX ix_couvert_entry_cash_session_id ON couvert_entry (cash_session_id);

CREATE INDEX ix_couvert_entry_organization_id ON couvert_entry (organization_id);

CREATE INDEX ix_couvert_entry_restaurant_unit_id ON couvert_entry (restaurant_unit_id);

CREATE INDEX ix_couvert_settings_organization_id ON couvert_settings (organization_id);

CREATE INDEX ix_couvert_settings_restaurant_unit_id ON couvert_settings (restaurant_unit_id);

CREATE INDEX ix_couvert_settings_area_area_id ON couvert_settings_area (area_id);

CREATE INDEX ix_couvert_settings_area_couvert_settings_id ON couvert_settings_area (couvert_settings_id);

CREATE INDEX ix_couvert_settings_area_organization_id ON couvert_settings_area (organization_id);

CREATE INDEX ix_customer_order_organization_id ON customer_order (organization_id);

CREATE INDEX ix_customer_order_restaurant_unit_id ON customer_order (restaurant_unit_id);

CREATE INDEX ix_customer_order_service_session_id ON customer_order (service_session_id);

CREATE INDEX ix_customer_order_tab_id ON customer_order (tab_id);

CREATE INDEX ix_fiscal_certificate_organization_id ON fiscal_certificate (organization_id);

CREATE INDEX ix_fiscal_certificate_restaurant_unit_id ON fiscal_certificate (restaurant_unit_id);

CREATE INDEX ix_fiscal_document_bill_id ON fiscal_document (bill_id);

CREATE INDEX ix_fiscal_document_organization_id ON fiscal_document (organization_id);

CREATE INDEX ix_fiscal_document_restaurant_unit_id ON fiscal_document (restaurant_unit_id);

CREATE INDEX ix_fiscal_profile_organization_id ON fiscal_profile (organization_id);

CREATE INDEX ix_fiscal_profile_restaurant_unit_id ON fiscal_profile (restaurant_unit_id);

CREATE INDEX ix_floor_level_organization_id ON floor_level (organization_id);

CREATE INDEX ix_floor_level_restaurant_unit_id ON floor_level (restaurant_unit_id);

CREATE INDEX ix_floor_plan_organization_id ON floor_plan (organization_id);

CREATE INDEX ix_floor_plan_restaurant_unit_id ON floor_plan (restaurant_unit_id);

CREATE INDEX ix_ingredient_organization_id ON ingredient (organization_id);

CREATE INDEX ix_membership_organization_id ON membership (organization_id);

CREATE INDEX ix_membership_restaurant_unit_id ON membership (restaurant_unit_id);

CREATE INDEX ix_membership_user_id ON membership (user_id);

CREATE INDEX ix_menu_category_organization_id ON menu_category (organization_id);

CREATE INDEX ix_modifier_group_organization_id ON modifier_group (organization_id);

CREATE INDEX ix_modifier_group_product_id ON modifier_group (product_id);

CREATE INDEX ix_modifier_option_modifier_group_id ON modifier_option (modifier_group_id);

CREATE INDEX ix_modifier_option_organization_id ON modifier_option (organization_id);

CREATE INDEX ix_order_item_order_id ON order_item (order_id);

CREATE INDEX ix_order_item_organization_id ON order_item (organization_id);

CREATE INDEX ix_order_item_product_id ON order_item (product_id);

CREATE INDEX ix_order_item_production_station_id ON order_item (production_station_id);

CREATE INDEX ix_order_item_restaurant_unit_id ON order_item (restaurant_unit_id);

CREATE INDEX ix_order_item_tab_id ON order_item (tab_id);

CREATE INDEX ix_order_item_modifier_order_item_id ON order_item_modifier (order_item_id);

CREATE INDEX ix_order_item_modifier_organization_id ON order_item_modifier (organization_id);

CREATE INDEX ix_outbox_event_organization_id ON outbox_event (organization_id);

CREATE INDEX ix_outbox_event_restaurant_unit_id ON outbox_event (restaurant_unit_id);

CREATE INDEX ix_payment_bill_id ON payment (bill_id);

CREATE INDEX ix_payment_bill_split_part_id ON payment (bill_split_part_id);

CREATE INDEX ix_payment_cash_session_id ON payment (cash_session_id);

CREATE INDEX ix_payment_organization_id ON payment (organization_id);

CREATE INDEX ix_payment_payment_category_id ON payment (payment_category_id);

CREATE INDEX ix_payment_payment_charge_id ON payment (payment_charge_id);

CREATE INDEX ix_payment_restaurant_unit_id ON payment (restaurant_unit_id);

CREATE INDEX ix_payment_category_organization_id ON payment_category (organization_id);

CREATE INDEX ix_payment_category_restaurant_unit_id ON payment_category (restaurant_unit_id);

CREATE INDEX ix_payment_charge_bill_id ON payment_charge (bill_id);

CREATE INDEX ix_payment_charge_bill_split_part_id ON payment_charge (bill_split_part_id);

CREATE INDEX ix_payment_charge_cash_session_id ON payment_charge (cash_session_id);

CREATE INDEX ix_payment_charge_organization_id ON payment_charge (organization_id);

CREATE INDEX ix_payment_charge_payment_category_id ON payment_charge (payment_category_id);

CREATE INDEX ix_payment_charge_restaurant_unit_id ON payment_charge (restaurant_unit_id);

CREATE INDEX ix_payment_refund_organization_id ON payment_refund (organization_id);

CREATE INDEX ix_payment_refund_payment_id ON payment_refund (payment_id);

CREATE INDEX ix_payment_settings_organization_id ON payment_settings (organization_id);

CREATE INDEX ix_payment_settings_restaurant_unit_id ON payment_settings (restaurant_unit_id);

CREATE INDEX ix_print_agent_organization_id ON print_agent (organization_id);

CREATE INDEX ix_print_agent_restaurant_unit_id ON print_agent (restaurant_unit_id);

CREATE INDEX ix_print_agent_pairing_organization_id ON print_agent_pairing (organization_id);

CREATE INDEX ix_print_agent_pairing_restaurant_unit_id ON print_agent_pairing (restaurant_unit_id);

CREATE INDEX ix_print_job_cash_register_id ON print_job (cash_register_id);

CREATE INDEX ix_print_job_organization_id ON print_job (organization_id);

CREATE INDEX ix_print_job_restaurant_unit_id ON print_job (restaurant_unit_id);

CREATE INDEX ix_printer_cash_register_id ON printer (cash_register_id);

CREATE INDEX ix_printer_organization_id ON printer (organization_id);

CREATE INDEX ix_printer_restaurant_unit_id ON printer (restaurant_unit_id);

CREATE INDEX ix_product_menu_category_id ON product (menu_category_id);

CREATE INDEX ix_product_organization_id ON product (organization_id);

CREATE INDEX ix_product_availability_window_organization_id ON product_availability_window (organization_id);

CREATE INDEX ix_product_availability_window_product_id ON product_availability_window (product_id);

CREATE INDEX ix_product_ingredient_ingredient_id ON product_ingredient (ingredient_id);

CREATE INDEX ix_product_ingredient_organization_id ON product_ingredient (organization_id);

CREATE INDEX ix_product_ingredient_product_id ON product_ingredient (product_id);

CREATE INDEX ix_product_unit_setting_organization_id ON product_unit_setting (organization_id);

CREATE INDEX ix_product_unit_setting_product_id ON product_unit_setting (product_id);

CREATE INDEX ix_product_unit_setting_production_station_id ON product_unit_setting (production_station_id);

CREATE INDEX ix_product_unit_setting_restaurant_unit_id ON product_unit_setting (restaurant_unit_id);

CREATE INDEX ix_product_variation_organization_id ON product_variation (organization_id);

CREATE INDEX ix_product_variation_product_id ON product_variation (product_id);

CREATE INDEX ix_production_station_organization_id ON production_station (organization_id);

CREATE INDEX ix_production_station_restaurant_unit_id ON production_station (restaurant_unit_id);

CREATE INDEX ix_production_ticket_order_id ON production_ticket (order_id);

CREATE INDEX ix_production_ticket_organization_id ON production_ticket (organization_id);

CREATE INDEX ix_production_ticket_production_station_id ON production_ticket (production_station_id);

CREATE INDEX ix_production_ticket_restaurant_unit_id ON production_ticket (restaurant_unit_id);

CREATE INDEX ix_production_ticket_item_order_item_id ON production_ticket_item (order_item_id);

CREATE INDEX ix_production_ticket_item_organization_id ON production_ticket_item (organization_id);

CREATE INDEX ix_production_ticket_item_production_ticket_id ON production_ticket_item (production_ticket_id);

CREATE INDEX ix_public_menu_setting_organization_id ON public_menu_setting (organization_id);

CREATE INDEX ix_restaurant_table_area_id ON restaurant_table (area_id);

CREATE INDEX ix_restaurant_table_organization_id ON restaurant_table (organization_id);

CREATE INDEX ix_restaurant_table_restaurant_unit_id ON restaurant_table (restaurant_unit_id);

CREATE INDEX ix_restaurant_unit_organization_id ON restaurant_unit (organization_id);

CREATE INDEX ix_service_fee_entry_bill_id ON service_fee_entry (bill_id);

CREATE INDEX ix_service_fee_entry_cash_session_id ON service_fee_entry (cash_session_id);

CREATE INDEX ix_service_fee_entry_organization_id ON service_fee_entry (organization_id);

CREATE INDEX ix_service_fee_entry_payment_id ON service_fee_entry (payment_id);

CREATE INDEX ix_service_fee_entry_restaurant_unit_id ON service_fee_entry (restaurant_unit_id);

CREATE INDEX ix_service_session_organization_id ON service_session (organization_id);

CREATE INDEX ix_service_session_restaurant_unit_id ON service_session (restaurant_unit_id);

CREATE INDEX ix_service_session_table_organization_id ON service_session_table (organization_id);

CREATE INDEX ix_service_session_table_restaurant_table_id ON service_session_table (restaurant_table_id);

CREATE INDEX ix_service_session_table_service_session_id ON service_session_table (service_session_id);

CREATE INDEX ix_staff_credential_organization_id ON staff_credential (organization_id);

CREATE INDEX ix_staff_session_organization_id ON staff_session (organization_id);

CREATE INDEX ix_staff_session_terminal_id ON staff_session (terminal_id);

CREATE INDEX ix_staff_session_user_id ON staff_session (user_id);

CREATE INDEX ix_stock_movement_ingredient_id ON stock_movement (ingredient_id);

CREATE INDEX ix_stock_movement_organization_id ON stock_movement (organization_id);

CREATE INDEX ix_stock_movement_restaurant_unit_id ON stock_movement (restaurant_unit_id);

CREATE INDEX ix_stock_setting_ingredient_id ON stock_setting (ingredient_id);

CREATE INDEX ix_stock_setting_organization_id ON stock_setting (organization_id);

CREATE INDEX ix_stock_setting_restaurant_unit_id ON stock_setting (restaurant_unit_id);

CREATE INDEX ix_tab_organization_id ON tab (organization_id);

CREATE INDEX ix_tab_restaurant_unit_id ON tab (restaurant_unit_id);

CREATE INDEX ix_tab_service_session_id ON tab (service_session_id);

CREATE INDEX ix_terminal_organization_id ON terminal (organization_id);

-- ---------------------------------------------------------------------------------------------
-- Part 2: what the raw SQL of the code expects
-- ---------------------------------------------------------------------------------------------

-- Roles and their permissions (PermissionCatalog reads app_role_permission; UserAdmin checks a
-- role code against app_role, and membership.role_code must name a role). Rows are in V2.
CREATE TABLE app_role (
    code text NOT NULL,
    name text NOT NULL,
    CONSTRAINT pk_app_role PRIMARY KEY (code)
);

CREATE TABLE app_role_permission (
    role_code text NOT NULL,
    permission_code text NOT NULL,
    CONSTRAINT pk_app_role_permission PRIMARY KEY (role_code, permission_code),
    CONSTRAINT fk_app_role_permission_app_role_role_code FOREIGN KEY (role_code) REFERENCES app_role (code)
);

ALTER TABLE membership ADD CONSTRAINT fk_membership_app_role_role_code FOREIGN KEY (role_code) REFERENCES app_role (code);

-- Running numbers per unit (UnitSequences): insert ... on conflict (restaurant_unit_id, name).
CREATE TABLE unit_sequence (
    restaurant_unit_id uuid NOT NULL,
    name text NOT NULL,
    last_value bigint NOT NULL,
    CONSTRAINT pk_unit_sequence PRIMARY KEY (restaurant_unit_id, name),
    CONSTRAINT fk_unit_sequence_restaurant_unit_restaurant_unit_id FOREIGN KEY (restaurant_unit_id) REFERENCES restaurant_unit (id)
);

-- Stored answers of idempotent requests (UnitOfWork): on conflict (organization_id, route, idempotency_key).
CREATE TABLE idempotency_record (
    organization_id uuid NOT NULL,
    route text NOT NULL,
    idempotency_key text NOT NULL,
    request_hash text NOT NULL,
    response jsonb NOT NULL,
    created_at timestamp with time zone NOT NULL,
    CONSTRAINT pk_idempotency_record PRIMARY KEY (organization_id, route, idempotency_key)
);

CREATE INDEX ix_idempotency_record_organization_id_created_at ON idempotency_record (organization_id, created_at);

-- Backup runs (BackupService, BackupScheduler, RemoteBackup). The insert names only id, reason and
-- started_at; the rest is filled in when the run ends.
CREATE TABLE backup_run (
    id uuid NOT NULL,
    reason text NOT NULL,
    started_at timestamp with time zone NOT NULL,
    finished_at timestamp with time zone,
    file_name text,
    size_bytes bigint,
    table_count integer,
    row_count bigint,
    copied_to text,
    error text,
    remote_uploaded_at timestamp with time zone,
    remote_error text,
    CONSTRAINT pk_backup_run PRIMARY KEY (id)
);

CREATE INDEX ix_backup_run_started_at ON backup_run (started_at);

CREATE INDEX ix_backup_run_file_name ON backup_run (file_name);

-- Restore checks of backups (BackupVerifier).
CREATE TABLE backup_check (
    id uuid NOT NULL,
    checked_at timestamp with time zone NOT NULL,
    file_name text NOT NULL,
    succeeded boolean NOT NULL,
    row_count bigint,
    seconds integer,
    error text,
    CONSTRAINT pk_backup_check PRIMARY KEY (id)
);

CREATE INDEX ix_backup_check_checked_at ON backup_check (checked_at);

-- Defaults for the columns that raw INSERTs leave out (PaymentCategoryService.EnsureSystemAsync,
-- RestaurantAdmin.DefaultFloorAsync). EF always writes these columns itself.
ALTER TABLE payment_category ALTER COLUMN active SET DEFAULT true;
ALTER TABLE payment_category ALTER COLUMN created_at SET DEFAULT now();
ALTER TABLE payment_category ALTER COLUMN updated_at SET DEFAULT now();
ALTER TABLE floor_level ALTER COLUMN active SET DEFAULT true;
ALTER TABLE floor_level ALTER COLUMN created_at SET DEFAULT now();
ALTER TABLE floor_level ALTER COLUMN updated_at SET DEFAULT now();
ALTER TABLE floor_level ALTER COLUMN version SET DEFAULT 0;

-- Unique indexes the code relies on.
-- ON CONFLICT DO NOTHING of the built-in payment forms: one system form per method and unit.
CREATE UNIQUE INDEX ux_payment_category_system_method ON payment_category (restaurant_unit_id, method) WHERE system;
-- ON CONFLICT DO NOTHING of the default floor: one floor of a name per unit.
CREATE UNIQUE INDEX ux_floor_level_restaurant_unit_id_name ON floor_level (restaurant_unit_id, name);
-- The organization's slug is unique (Provisioning, DemoSeeder).
CREATE UNIQUE INDEX ux_organization_slug ON organization (slug);
-- Logins are unique within the organization regardless of letter case (StaffCredential).
CREATE UNIQUE INDEX ux_staff_credential_organization_id_login ON staff_credential (organization_id, lower(login));
-- Exactly one installation row: singleton is always true (Installation).
CREATE UNIQUE INDEX ux_installation_singleton ON installation (singleton);
-- No two tables of a unit hold the same code (FloorPlanService renumbers through "~id").
CREATE UNIQUE INDEX ux_restaurant_table_restaurant_unit_id_code ON restaurant_table (restaurant_unit_id, code);
-- A table is in at most one live session (Operations reads one open link per table).
CREATE UNIQUE INDEX ux_service_session_table_live ON service_session_table (restaurant_table_id) WHERE released_at IS NULL;
-- Running numbers from UnitSequences.
CREATE UNIQUE INDEX ux_service_session_restaurant_unit_id_code ON service_session (restaurant_unit_id, code);
CREATE UNIQUE INDEX ux_customer_order_restaurant_unit_id_number ON customer_order (restaurant_unit_id, number);
-- One bill per service session (Bill).
CREATE UNIQUE INDEX ux_bill_service_session_id ON bill (service_session_id);
-- At most one pending charge per bill (PaymentChargeService).
CREATE UNIQUE INDEX ux_payment_charge_pending ON payment_charge (bill_id) WHERE status = 'PENDING';
-- Only one open turn per cash register (CashRegisterService).
CREATE UNIQUE INDEX ux_cash_session_open ON cash_session (cash_register_id) WHERE status = 'OPEN';
-- One row per unit for the unit's settings.
CREATE UNIQUE INDEX ux_floor_plan_restaurant_unit_id ON floor_plan (restaurant_unit_id);
CREATE UNIQUE INDEX ux_couvert_settings_restaurant_unit_id ON couvert_settings (restaurant_unit_id);
CREATE UNIQUE INDEX ux_payment_settings_restaurant_unit_id ON payment_settings (restaurant_unit_id);
CREATE UNIQUE INDEX ux_fiscal_profile_restaurant_unit_id ON fiscal_profile (restaurant_unit_id);
CREATE UNIQUE INDEX ux_fiscal_certificate_restaurant_unit_id ON fiscal_certificate (restaurant_unit_id);
-- At most one row per pair (StockService, MenuAdmin).
CREATE UNIQUE INDEX ux_stock_setting_restaurant_unit_id_ingredient_id ON stock_setting (restaurant_unit_id, ingredient_id);
CREATE UNIQUE INDEX ux_product_unit_setting_product_id_restaurant_unit_id ON product_unit_setting (product_id, restaurant_unit_id);
-- Session and print-agent tokens are looked up by their hash.
CREATE UNIQUE INDEX ux_staff_session_token_hash ON staff_session (token_hash);
CREATE UNIQUE INDEX ux_print_agent_token_hash ON print_agent (token_hash);

-- Lookups of the raw SQL.
CREATE INDEX ix_outbox_event_pending ON outbox_event (created_at) WHERE published_at IS NULL;
CREATE INDEX ix_print_job_pending ON print_job (created_at) WHERE status = 'PENDING';
CREATE INDEX ix_print_agent_pairing_code_hash ON print_agent_pairing (code_hash);
