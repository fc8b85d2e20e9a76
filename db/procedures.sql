-- The stored procedures the pages call, as PostgreSQL functions. A date the page did not choose arrives as ''.

create function User_Login(LoginId text, Password text)
returns table (userid int, "LastCompany" text, "LastFinYear" text, usersegid int, "Segmentname" text,
               "ExchangeSegmentID" int, "LastSettNo" text, "userbranchHierarchy" text)
language sql stable as $$
    select u.user_id, u.user_lastCompany, u.user_lastFinYear, s.seg_id, s.seg_name, s.seg_exchangeSegmentId, u.user_lastSettNo, u.user_branchHierarchy
    from tbl_master_user u join tbl_master_segment s on s.seg_id = u.user_lastSegment
    where u.user_loginId = LoginId and u.user_password = Password $$;

create function User_PageAccess(userid int, page text) returns setof text language sql stable as $$
    select up_page from tbl_master_userPages where up_userId = userid and up_page = page $$;

-- PanNo: '' or a quoted list ('ABCDE1234F','...'): the log rows that affected any of them.
create function Get_BannedEntityLog(fromdate text, todate text, PanNo text)
returns table ("SL No" bigint, "Log Entry Date" text, "No Of Record Affected" int, "Affected PAN No" text)
language sql stable as $$
    select row_number() over (order by log_entryDate, log_id), to_char(log_entryDate, 'DD-MM-YYYY HH24:MI'), log_recordsAffected, log_panNo
    from tbl_BannedEntityLog
    where log_entryDate >= coalesce(nullif(fromdate, '')::date, '-infinity')
      and log_entryDate < coalesce(nullif(todate, '')::date + 1, 'infinity')
      and (PanNo = '' or string_to_array(replace(log_panNo, ' ', ''), ',') && string_to_array(replace(replace(PanNo, '''', ''), ' ', ''), ','))
    order by 1 $$;

-- The trades of a settlement (number and type) on a date (all dates when null); ClientsID a quoted list,
-- Instrument a plain list, either 'ALL'; none when null.
create function ICEXCOMM_Trades(Companyid text, trades_segment int, settlement text, tradedate date, ClientsID text, Instrument text)
returns setof Trans_ComExchangeTrades language sql stable as $$
    select * from Trans_ComExchangeTrades
    where ComExchangeTrades_CompanyID = Companyid and ComExchangeTrades_Segment = trades_segment
      and ComExchangeTrades_SettlementNumber || ComExchangeTrades_SettlementType = settlement
      and (tradedate is null or ComExchangeTrades_TradeDate = tradedate)
      and (ClientsID = 'ALL' or ComExchangeTrades_CustomerID = any(string_to_array(replace(ClientsID, '''', ''), ',')))
      and (Instrument = 'ALL' or ComExchangeTrades_ProductSeriesID = any(string_to_array(Instrument, ','))) $$;

-- A status 1 row when the selection has no trades that date; else the clients without a brokerage rate
-- of their own; else nothing.
create function ICEXCOMM_TRADE_PROCESS(trades_segment int, trades_settlementno text, tradedate date, CreateUser text,
                                       Companyid text, ClientsID text = null, Instrument text = null)
returns table (status int, customerid text, name text) language sql stable as $$
    with t as (select * from ICEXCOMM_Trades(Companyid, trades_segment, trades_settlementno, tradedate, ClientsID, Instrument))
    select 1, null, null where not exists (select 1 from t)
    union all
    select distinct null::int, c.cnt_internalId, c.cnt_firstName
    from t join tbl_master_contact c on c.cnt_internalId = t.ComExchangeTrades_CustomerID
    where not exists (select 1 from Config_Brokerage where brk_companyId = Companyid and brk_segment = trades_segment
                      and brk_customerId = c.cnt_internalId) $$;

-- Stores the brokerage of the selected trades: quantity x price x the client's rate (else the default) / 100.
-- Nothing is processed while a selected client has a contract note that date. returnvalue '1' when trades were processed.
create function ICEXCOMM_trade_processing(trades_segment int, trades_settlementno text, tradedate date, CreateUser text,
                                          Companyid text, ClientsID text = null, Instrument text = null)
returns table (returnvalue text) language plpgsql as $$
declare processed int := 0;
begin
    if not exists (select 1 from ICEXCOMM_Trades(Companyid, trades_segment, trades_settlementno, tradedate, ClientsID, 'ALL')
                   where ComExchangeTrades_ContractNoteNumber is not null) then
        update Trans_ComExchangeTrades t
        set ComExchangeTrades_Brokerage = round(abs(t.ComExchangeTrades_Quantity * t.ComExchangeTrades_Price) * (
                select brk_rate from Config_Brokerage where brk_companyId = Companyid and brk_segment = trades_segment
                  and (brk_customerId = t.ComExchangeTrades_CustomerID or brk_customerId is null)
                order by brk_customerId nulls last limit 1) / 100, 2),
            ComExchangeTrades_ModifyUser = CreateUser
        where t.ComExchangeTrades_ID in (select ComExchangeTrades_ID
            from ICEXCOMM_Trades(Companyid, trades_segment, trades_settlementno, tradedate, ClientsID, Instrument));
        get diagnostics processed = row_count;
    end if;
    return query select case when processed > 0 then '1' else '0' end;
end $$;

-- Contract notes of the selected clients (ClientsID 'ALL' or a quoted list) on the trade date (Type 'SPECIFIC',
-- else the whole settlement), for instruments of MasterSegment: status 1 when some exist, status 0 when
-- there are no such trades, else no row.
create function CheckContractNo_Trade_TEST(trades_segment int, trades_settlementno text, trades_settlementtype text, tradedate date,
                                           Companyid text, ClientsID text, MasterSegment int, Type text)
returns table (status int) language sql stable as $$
    select case when count(*) = 0 then 0 else 1 end
    from ICEXCOMM_Trades(Companyid, trades_segment, trades_settlementno || trades_settlementtype,
                         case when Type = 'SPECIFIC' then tradedate end, ClientsID, 'ALL') t
    join Master_Commodity m on m.Commodity_ProductSeriesID = t.ComExchangeTrades_ProductSeriesID and m.Commodity_ExchangeSegmentID = MasterSegment
    having count(*) = 0 or bool_or(t.ComExchangeTrades_ContractNoteNumber is not null) $$;

create function SearchForTradeProcessing(SearchType text, SearchKey text) returns table (id text, name text) language sql stable as $$
    select * from (
        select cnt_internalId, cnt_firstName from tbl_master_contact where SearchType = 'Client'
        union all
        select Commodity_ProductSeriesID, Commodity_Name from Master_Commodity where SearchType = 'Instrument') s (id, name)
    where s.id ilike SearchKey || '%' or s.name ilike '%' || SearchKey || '%'
    order by name limit 20 $$;

-- A caption row, then the client's holdings: value at the closing rate, less the scrip's haircut (percent) when
-- ApplyHaircut, plus pending purchases, less pending sales, these valued at the closing rate when
-- PendingPurSalevalueMethod is 'C', else at their trade value. RptType 'S': one row of totals instead of a row a scrip.
create function Report_ClientRiskPopUp(ClientId text, Segment int, Companyid text, FinYear text, RptType text,
                                       ApplyHaircut boolean, PendingPurSalevalueMethod text)
returns table ("Scrip" text, "Quantity" numeric, "Rate" numeric, "Value" numeric, "Haircut" numeric,
               "Pending Purchase" numeric, "Pending Sale" numeric, "Net Value" numeric)
language sql stable as $$
    with r as (
        select s.scrip_name, h.hld_quantity, s.scrip_closeRate, h.hld_quantity * s.scrip_closeRate as value,
               case when ApplyHaircut then h.hld_quantity * s.scrip_closeRate * s.scrip_haircut / 100 else 0 end as haircut,
               case when PendingPurSalevalueMethod = 'C' then h.hld_pendingPurQty * s.scrip_closeRate else h.hld_pendingPurValue end as purchase,
               case when PendingPurSalevalueMethod = 'C' then h.hld_pendingSaleQty * s.scrip_closeRate else h.hld_pendingSaleValue end as sale
        from Trans_ClientHolding h join Master_Scrip s on s.scrip_id = h.hld_scripId
        where h.hld_clientId = ClientId and h.hld_segment = Segment and h.hld_companyId = Companyid and h.hld_finYear = FinYear)
    select 'Client Risk: ' || coalesce((select cnt_firstName from tbl_master_contact where cnt_internalId = ClientId), '') || ' [' || ClientId || ']',
           null, null, null, null, null, null, null
    union all
    (select scrip_name, hld_quantity, scrip_closeRate, round(value, 2), round(haircut, 2), round(purchase, 2), round(sale, 2),
            round(value - haircut + purchase - sale, 2)
     from r where RptType <> 'S' order by scrip_name)
    union all
    select 'Total', sum(hld_quantity), null, round(sum(value), 2), round(sum(haircut), 2), round(sum(purchase), 2), round(sum(sale), 2),
           round(sum(value - haircut + purchase - sale), 2)
    from r where RptType = 'S' having count(*) > 0 $$;

-- Version 1: BenAccountID~BenType~FirstHolderName a line; version 2 adds ~PAN. One row a client.
create function sp_Import_NsdlClients1(file_path text, userid text, create_modify_datetime timestamp, version text)
returns table (result text) language plpgsql as $$
declare
    lines text[] := array(select l from regexp_split_to_table(pg_read_file(file_path), E'\r?\n') l where trim(l) <> '');
begin
    if cardinality(lines) = 0 or exists (select 1 from unnest(lines) l
            where cardinality(string_to_array(l, '~')) <> case version when '1' then 3 else 4 end or trim(split_part(l, '~', 1)) = '') then
        return query select 'Invalid file for version ' || version;
        return;
    end if;
    return query
    insert into master_nsdlclients as m (NsdlClients_BenAccountID, NsdlClients_BenType, NsdlClients_BenFirstHolderName, NsdlClients_PAN,
                                         NsdlClients_CreateUser, NsdlClients_CreateDateTime)
    select trim(f[1]), trim(f[2]), trim(f[3]), trim(f[4]), userid, create_modify_datetime
    from unnest(lines) l, string_to_array(l, '~') f
    on conflict (NsdlClients_BenAccountID) do update
        set NsdlClients_BenType = excluded.NsdlClients_BenType, NsdlClients_BenFirstHolderName = excluded.NsdlClients_BenFirstHolderName,
            NsdlClients_PAN = coalesce(excluded.NsdlClients_PAN, m.NsdlClients_PAN), NsdlClients_ModifyUser = userid,
            NsdlClients_ModifyDateTime = create_modify_datetime
    returning m.NsdlClients_BenAccountID || case when m.xmax = 0 then ' inserted' else ' updated' end;
end $$;

-- Records of <BenAccountID>~<DocName>~<source>~Create|Modify; become signature documents; Modify replaces the client's earlier ones.
create function sp_Import_NsdlClients_Signature(file_path text, userid text, create_modify_datetime timestamp, version text)
returns table (result text) language sql as $$
    with r as (select f[1] as client, f[2] as name, f[3] as source, f[4] as mode
               from regexp_split_to_table(pg_read_file(file_path), ';') rec, string_to_array(rec, '~') f where trim(rec) <> ''),
    signature as (select dty_id from tbl_master_documentType where dty_applicableFor = 'NSDL Clients' and dty_documentType = 'Signature'),
    removed as (delete from tbl_master_document where doc_documentTypeId = (select dty_id from signature)
                and doc_contactId in (select client from r where mode = 'Modify'))
    insert into tbl_master_document (doc_contactId, doc_documentTypeId, doc_documentName, doc_source, doc_createUser, doc_createDateTime)
    select client, (select dty_id from signature), name, source, userid, create_modify_datetime from r
    returning doc_contactId || ' ' || doc_documentName $$;
